/// <summary>
/// A colour as the graphs' settings store it: its ARGB value, written as "#AARRGGBB" (colour
/// names and the short forms are read too).
/// </summary>
public struct ColorValue
{
	public ColorValue(uint argb) => Argb = argb;

	public uint Argb { get; }

	public static bool TryParse(string text, ref ColorValue value)
	{
		if (!Avalonia.Media.Color.TryParse(text, out var color))
			return false;
		value = new ColorValue(color.ToUInt32());
		return true;
	}

	public string ToText() => "#" + Argb.ToString("X8");

	public System.Windows.Media.Color ToColor() => System.Windows.Media.Color.FromArgb((byte)(Argb >> 24), (byte)(Argb >> 16), (byte)(Argb >> 8), (byte)Argb);

	public static ColorValue FromColor(System.Windows.Media.Color color) => new ColorValue(((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B);
}
