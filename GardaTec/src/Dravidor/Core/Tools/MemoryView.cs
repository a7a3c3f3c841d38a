using System;
using System.Text;

namespace Dravidor.Core.Tools
{
	/// <summary>
	/// A row of a memory or byte view: where it is, how far into the data, its words, and the
	/// rows before and after it.
	/// </summary>
	public interface IMemoryPosition
	{
		string AddressText { get; }
		IWordFormat WordFormat { get; }
		/// <summary>How far into the data the row is, from 0 to 1.</summary>
		double Progress { get; }
		ByteBlock[] GetCells();
		/// <summary>The row <paramref name="delta"/> rows away, or null past either end.</summary>
		IMemoryPosition Move(int delta);
		/// <summary>The number of rows from <paramref name="other"/> to this row, or null when they cannot be compared.</summary>
		int? DistanceTo(IMemoryPosition other);
	}

	/// <summary>
	/// Where a byte view should show data: at an earlier row, at a fraction of the data, or at
	/// a place the source names; and with which word format.
	/// </summary>
	public class MemoryLocator
	{
		public MemoryLocator(IWordFormat wordFormat, IMemoryPosition position, double? fraction, object source)
		{
			WordFormat = wordFormat;
			Position = position;
			Fraction = fraction;
			Source = source;
		}

		public IWordFormat WordFormat { get; }
		public IMemoryPosition Position { get; }
		public double? Fraction { get; }
		/// <summary>What the view follows (an address expression's source), or null.</summary>
		public object Source { get; }
	}

	/// <summary>One word of a byte view: its bytes as hex digits (or a placeholder), and how it is coloured.</summary>
	public struct ByteBlock
	{
		public readonly string Value;
		public ChunkSource Status;

		/// <summary>A word that is not loaded or not readable, shown as the placeholder character.</summary>
		public ByteBlock(char placeholder, int size)
		{
			Value = new string(placeholder, size * 2);
			Status = null;
		}

		public ByteBlock(byte[] data, int offset, int size, ChunkSource status)
		{
			var sb = new StringBuilder(size * 2);
			for (int i = 0; i < size; i++)
				sb.Append(offset + i < data.Length ? data[offset + i].ToString("X2") : "..");
			Value = sb.ToString();
			Status = status;
		}

		public override string ToString() => Value;
	}

	/// <summary>The data of a byte view changed; Reset tells that it was replaced rather than extended.</summary>
	public class StoreChangedEventArgs : EventArgs
	{
		public readonly bool Reset;

		public StoreChangedEventArgs(bool reset) => Reset = reset;
	}
}
