using System;
using System.Text;

namespace Dravidor.Core.Tools
{
	/// <summary>
	/// A read position in a byte buffer, up to an end (-1 for the end of the buffer). Reads
	/// advance the position; integers are little-endian, variable-length integers take 7 bits a
	/// byte, and strings are UTF-8 after their variable-length size, as BinaryWriter writes them.
	/// </summary>
	public struct MemoryChunk
	{
		public readonly byte[] Data;
		public int Offset;
		readonly int _End;

		public MemoryChunk(byte[] data, int offset, int end)
		{
			Data = data;
			Offset = offset;
			_End = end < 0 ? data?.Length ?? 0 : end;
		}

		/// <summary>The number of bytes left to read.</summary>
		public int GetLength() => Math.Max(0, _End - Offset);

		public byte ReadByte()
		{
			if (Offset >= _End)
				throw new InvalidOperationException("Unexpected end of data");
			return Data[Offset++];
		}

		public int ReadInt32()
		{
			if (GetLength() < 4)
				throw new InvalidOperationException("Unexpected end of data");
			int value = BitConverter.ToInt32(Data, Offset);
			Offset += 4;
			return value;
		}

		public int ReadVarInt()
		{
			int value = 0, shift = 0;
			byte b;
			do
			{
				if (shift > 28)
					throw new FormatException("Invalid variable-length integer");
				b = ReadByte();
				value |= (b & 0x7F) << shift;
				shift += 7;
			} while ((b & 0x80) != 0);
			return value;
		}

		public string ReadString()
		{
			int length = ReadVarInt();
			if (length < 0 || length > GetLength())
				throw new InvalidOperationException("Unexpected end of data");
			var s = Encoding.UTF8.GetString(Data, Offset, length);
			Offset += length;
			return s;
		}
	}

	/// <summary>How memory is laid out in a view: bytes per word, and words per row.</summary>
	public interface IWordFormat
	{
		int WordSize { get; }
		int WordsPerRow { get; }
		/// <summary>The number of bytes a row shows.</summary>
		int GetRowSize();

		/// <summary>True when both formats lay memory out the same way (both null counts as the same).</summary>
		static bool HaveSameLayout(IWordFormat a, IWordFormat b)
		{
			if (a == null || b == null)
				return a == b;
			return a.WordSize == b.WordSize && a.WordsPerRow == b.WordsPerRow;
		}
	}
}
