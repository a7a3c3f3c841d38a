namespace GardaTec.Terminal
{
	/// <summary>An ARGB colour of the terminal palette.</summary>
	public struct TerminalColor
	{
		public byte Alpha, Red, Green, Blue;

		public TerminalColor(byte red, byte green, byte blue, byte alpha = 255)
		{
			Alpha = alpha;
			Red = red;
			Green = green;
			Blue = blue;
		}
	}

	/// <summary>
	/// The eight ANSI colours (black, red, green, yellow, blue, magenta, cyan, white) in their
	/// normal and bright forms, as the smart terminal shows SGR colours 30-37/40-47 and 90-97.
	/// </summary>
	public class TerminalColors
	{
		public readonly TerminalColor[] Normal =
		{
			new TerminalColor(0, 0, 0),
			new TerminalColor(205, 49, 49),
			new TerminalColor(13, 188, 121),
			new TerminalColor(229, 229, 16),
			new TerminalColor(36, 114, 200),
			new TerminalColor(188, 63, 188),
			new TerminalColor(17, 168, 205),
			new TerminalColor(229, 229, 229),
		};

		public readonly TerminalColor[] Bright =
		{
			new TerminalColor(102, 102, 102),
			new TerminalColor(241, 76, 76),
			new TerminalColor(35, 209, 139),
			new TerminalColor(245, 245, 67),
			new TerminalColor(59, 142, 234),
			new TerminalColor(214, 112, 214),
			new TerminalColor(41, 184, 219),
			new TerminalColor(255, 255, 255),
		};
	}
}
