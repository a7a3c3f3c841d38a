using System;
using System.IO;
using System.Text;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// Reads the compact binary encoding used inside trace files: little-endian 32-bit integers,
	/// variable-size integers (7 bits a byte, low bits first, the top bit set on every byte but the
	/// last; signed values are zig-zag encoded first) and strings prefixed with their UTF-8 byte
	/// length as a variable-size integer, where length 0 stands for null and n+1 for n bytes.
	/// DebugInfoWriter writes the same encoding.
	/// </summary>
	public struct TraceStream
	{
		readonly byte[] _Data;
		readonly int _End;
		int _Position;

		public TraceStream(byte[] data) : this(data, 0, null)
		{
		}

		/// <summary>
		/// A null length reads to the end of the buffer.
		/// </summary>
		public TraceStream(byte[] data, int offset, int? length)
		{
			_Data = data ?? Array.Empty<byte>();
			_Position = offset;
			_End = length.HasValue ? offset + length.Value : _Data.Length;
		}

		public int Position => _Position;
		public int Remaining => _End - _Position;

		/// <summary>
		/// The bytes not read yet.
		/// </summary>
		public byte[] ToArray()
		{
			var result = new byte[Remaining];
			Array.Copy(_Data, _Position, result, 0, result.Length);
			return result;
		}

		byte ReadByte()
		{
			if (_Position >= _End)
				throw new EndOfStreamException();
			return _Data[_Position++];
		}

		public int ReadInt32()
		{
			if (_End - _Position < 4)
				throw new EndOfStreamException();
			int value = BitConverter.ToInt32(_Data, _Position);
			_Position += 4;
			return value;
		}

		public long ReadVariableSizeLong(bool signed = false)
		{
			ulong value = 0;
			for (int shift = 0; ; shift += 7)
			{
				byte b = ReadByte();
				value |= (ulong)(b & 0x7F) << shift;
				if ((b & 0x80) == 0)
					break;
				if (shift > 63)
					throw new InvalidDataException("Malformed variable-size integer");
			}
			if (signed)
				return (long)(value >> 1) ^ -(long)(value & 1);
			return (long)value;
		}

		/// <summary>
		/// A null encoding reads UTF-8.
		/// </summary>
		public string ReadByteLengthPrefixString(Encoding encoding)
		{
			long length = ReadVariableSizeLong();
			if (length == 0)
				return null;
			int count = (int)(length - 1);
			if (_End - _Position < count)
				throw new EndOfStreamException();
			string result = (encoding ?? Encoding.UTF8).GetString(_Data, _Position, count);
			_Position += count;
			return result;
		}
	}

	/// <summary>
	/// Writes the encoding that TraceStream reads. The stream is closed with the writer only when
	/// closeStream is true.
	/// </summary>
	public class DebugInfoWriter : IDisposable
	{
		readonly BinaryWriter _Writer;

		public DebugInfoWriter(Stream stream, bool closeStream)
		{
			_Writer = new BinaryWriter(stream, Encoding.UTF8, !closeStream);
		}

		public void Write(int value) => _Writer.Write(value);

		public void WriteVariableSizeLong(long value, bool signed = false)
		{
			ulong v = signed ? (ulong)((value << 1) ^ (value >> 63)) : (ulong)value;
			while (v >= 0x80)
			{
				_Writer.Write((byte)(v | 0x80));
				v >>= 7;
			}
			_Writer.Write((byte)v);
		}

		public void WriteByteLengthPrefixString(string text)
		{
			if (text == null)
			{
				WriteVariableSizeLong(0);
				return;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			WriteVariableSizeLong(bytes.Length + 1);
			_Writer.Write(bytes);
		}

		public void Dispose() => _Writer.Dispose();
	}
}
