using System.Globalization;
using System.Windows.Media;

/// <summary>Colour values as the theme files write them.</summary>
public static class HighlightKinds
{
	/// <summary>
	/// Parses "#AARRGGBB" or "#RRGGBB" (the '#' may be left out; RRGGBB is opaque); null for
	/// anything else.
	/// </summary>
	public static Color? ParseAARRGGBB(string text)
	{
		var s = text?.Trim();
		if (string.IsNullOrEmpty(s))
			return null;
		if (s[0] == '#')
			s = s.Substring(1);
		if ((s.Length != 8 && s.Length != 6) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
			return null;
		if (s.Length == 6)
			v |= 0xFF000000;
		return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
	}
}
