using System;

/// <summary>The size of a terminal in character cells.</summary>
public struct TerminalDimensions : IEquatable<TerminalDimensions>
{
	public readonly int Columns;
	public readonly int Rows;

	public TerminalDimensions(int columns, int rows)
	{
		Columns = columns;
		Rows = rows;
	}

	public int Width => Columns;

	/// <summary>The number of cells; 0 while either side is unknown.</summary>
	public int CellCount => Columns > 0 && Rows > 0 ? Columns * Rows : 0;

	public bool Equals(TerminalDimensions other) => Columns == other.Columns && Rows == other.Rows;
	public override bool Equals(object obj) => obj is TerminalDimensions other && Equals(other);
	public override int GetHashCode() => Columns * 397 ^ Rows;
	public override string ToString() => Columns + "x" + Rows;
}

/// <summary>Where bytes sent to a terminal's process come from.</summary>
public enum InputSource
{
	/// <summary>Typed by the user.</summary>
	Normal,
	/// <summary>Sent as is, bypassing line-ending and echo handling (e.g. the ESC key).</summary>
	Direct,
	/// <summary>Sent again from history or a file; not echoed.</summary>
	Replay,
}
