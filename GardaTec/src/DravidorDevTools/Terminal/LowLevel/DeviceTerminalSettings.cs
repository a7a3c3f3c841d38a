namespace DravidorDevTools.Terminal.LowLevel
{
	/// <summary>
	/// The defaults of a device (serial) terminal: its colours, how Enter and Backspace are sent,
	/// and how the hex view breaks its rows. Stored with the terminal preferences.
	/// </summary>
	public class DeviceTerminalSettings
	{
		/// <summary>An ARGB colour as the settings file stores it (each channel 0-255).</summary>
		public struct ColorWrapper
		{
			public int Alpha, Red, Green, Blue;

			public ColorWrapper(int alpha, int red, int green, int blue)
			{
				Alpha = alpha;
				Red = red;
				Green = green;
				Blue = blue;
			}

			public static ColorWrapper FromRgb(int red, int green, int blue) => new ColorWrapper(255, red, green, blue);

			/// <summary>The colour for the Avalonia views (the terminal controls).</summary>
			public Avalonia.Media.Color ToColor() => Avalonia.Media.Color.FromArgb((byte)Alpha, (byte)Red, (byte)Green, (byte)Blue);

			public Avalonia.Media.SolidColorBrush ToBrush() => new Avalonia.Media.SolidColorBrush(ToColor());
		}

		public class TerminalColors
		{
			public ColorWrapper Background = ColorWrapper.FromRgb(0, 0, 0);
			public ColorWrapper Disconnected = ColorWrapper.FromRgb(64, 64, 64);
			public ColorWrapper Text = ColorWrapper.FromRgb(192, 192, 192);
			public ColorWrapper Echo = ColorWrapper.FromRgb(255, 255, 0);
			public ColorWrapper Inactive = ColorWrapper.FromRgb(128, 128, 128);
			public ColorWrapper SelectionHighlight = DefaultSelectionHighlightColor;
		}

		public enum LineEndingType
		{
			CarriageReturn,
			Linefeed,
			CarriageReturnLinefeed,
		}

		public enum InitialTerminalMode
		{
			TextByDefault,
			HexagonalByDefault,
		}

		public class HexTerminalSettings
		{
			/// <summary>Typed input is sent as hex bytes ("0A 0D") rather than as text.</summary>
			public bool SendAsHex = true;
			/// <summary>Input is sent as it is typed rather than when Enter is pressed.</summary>
			public bool AutoSend;
			/// <summary>A new row starts whenever the data switches between echoed and received bytes.</summary>
			public bool BreaksAroundEcho = true;
			/// <summary>A new row starts when nothing was received for this many milliseconds (0: never).</summary>
			public int TimeoutForAutoBreak = 100;
		}

		/// <summary>The line settings of the connections a terminal can open.</summary>
		public static class ConnectionSettings
		{
			public static class Serial
			{
				public enum Parity
				{
					None,
					Odd,
					Even,
					Mark,
					Space,
				}

				public enum StopBits
				{
					None,
					One,
					Two,
					OnePointFive,
				}

				public enum Handshake
				{
					None,
					XOnXOff,
					RequestToSend,
					RequestToSendXOnXOff,
				}

				/// <summary>The settings of a serial line beyond its speed.</summary>
				public class AdvancedSerialPortSettings
				{
					public int BaudRate { get; set; } = 115200;
					public int DataBits { get; set; } = 8;
					public Parity Parity { get; set; }
					public StopBits StopBits { get; set; } = StopBits.One;
					public Handshake FlowControl { get; set; }
				}
			}
		}

		/// <summary>The selection colour used when the configured one is fully transparent.</summary>
		public static readonly ColorWrapper DefaultSelectionHighlightColor = new ColorWrapper(128, 51, 153, 255);

		public TerminalColors Colors = new TerminalColors();
		public LineEndingType LineEnding = LineEndingType.CarriageReturn;
		public string BackspaceSequence;
		public HexTerminalSettings HexSettings = new HexTerminalSettings();
		public InitialTerminalMode DisplayMode;
		public bool TreatLFAsCRLF = true;
	}
}
