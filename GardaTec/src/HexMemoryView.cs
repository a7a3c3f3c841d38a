using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// Bytes that the hex views show row by row: a row is found by a locator and moves by whole rows;
/// Changed tells that the bytes or their loading state changed.
/// </summary>
public interface ChunkedStreamBase
{
	IMemoryPosition CreateCursor(MemoryLocator locator);
	/// <summary>The number of rows of the given format.</summary>
	double GetRowCount(IWordFormat format);
	event EventHandler<StoreChangedEventArgs> Changed;
}

/// <summary>
/// Bytes a hex view can change, one word at a time.
/// </summary>
public interface IHexEditable
{
	/// <summary>Writes the word at cell <paramref name="index"/> of the row, given as hex digits (most significant first) or as characters.</summary>
	void WriteValue(IMemoryPosition position, int index, string text, bool isHex);
}

/// <summary>
/// A row whose words have addresses and whose loaded bytes can be copied out.
/// </summary>
public interface IRangeLoadable
{
	/// <summary>The address of the start (or the end) of the word at cell <paramref name="index"/>.</summary>
	ulong? GetCellAddress(int index, bool end);
	/// <summary>Copies the bytes of cells firstCell up to lastCell to the stream; -1 when they are not loaded.</summary>
	int WriteTo(Stream stream, int firstCell, int lastCell);
	/// <summary>A row that starts at an aligned address when this one does not, or null.</summary>
	IMemoryPosition GetAlignedStart();
}

/// <summary>
/// Bytes that are loaded only when a view asks for the rows it shows.
/// </summary>
public interface IMemoryDataSource
{
	void ReadRanges(IMemoryPosition[] positions);
}

/// <summary>
/// The place a memory view starts at: an address of the target.
/// </summary>
public class AddressDataSource
{
	public AddressDataSource(ulong address) => Address = address;

	public ulong Address { get; }

	public override string ToString() => "0x" + Address.ToString("X");
}

/// <summary>
/// How a word of a memory view is coloured.
/// </summary>
public enum HexElementStatus
{
	/// <summary>The word changed since it was read before.</summary>
	Changed,
	/// <summary>The word could not be read.</summary>
	Unreadable,
}

/// <summary>
/// The ChunkSource tokens that colour words and text by an enum value (HexElementStatus,
/// DeviceTerminalColor, SpecialTerminalColor): one token per value, whose colour is looked up by
/// the value itself.
/// </summary>
public static class ElementStatusFactory
{
	static readonly Dictionary<Enum, ChunkSource> _Tokens = new Dictionary<Enum, ChunkSource>();

	public static ChunkSource Create(Enum value)
	{
		if (value == null)
			return null;
		lock (_Tokens)
		{
			if (!_Tokens.TryGetValue(value, out var token))
				_Tokens[value] = token = new StatusToken(value);
			return token;
		}
	}

	public static ChunkSource Create<T>(T value) where T : Enum => Create((Enum)value);

	sealed class StatusToken : ChunkSource
	{
		public StatusToken(Enum value) => RawValueForColorMapping = value;

		public TokenFlags Flags => TokenFlags.None;
		public object RawValueForColorMapping { get; }
		public object PresenterCache { get; set; }

		public override string ToString() => RawValueForColorMapping.ToString();
	}
}

/// <summary>
/// The selection of a memory view.
/// </summary>
public static class MemorySelection
{
	/// <summary>
	/// A range of addresses the memory view highlights, from Start up to (not including) End.
	/// </summary>
	public class HighlightScheme
	{
		public HighlightScheme(ulong start, ulong end)
		{
			Start = start;
			End = end;
		}

		public ulong Start { get; }
		public ulong End { get; }
		public bool IsEmpty => End <= Start;

		public bool Contains(ulong address) => address >= Start && address < End;
	}
}

/// <summary>
/// A memory view over the bytes of a stream (a value's buffer): rows of the word format, from
/// the start of the stream. When the stream is writable, words can be changed.
/// </summary>
public class StreamMemoryDocument : ChunkedStreamBase, IHexEditable, IDisposable
{
	readonly Stream _Stream;
	readonly bool _Writable;
	readonly ChunkSource _ChangedStatus;
	byte[] _Data;
	byte[] _Original;

	public StreamMemoryDocument(Stream stream, bool writable, ChunkSource changedStatus)
	{
		_Stream = stream;
		_Writable = writable && stream.CanWrite;
		_ChangedStatus = changedStatus;
		_Data = ReadAll(stream);
		_Original = (byte[])_Data.Clone();
	}

	public event EventHandler<StoreChangedEventArgs> Changed;

	public int Length => _Data.Length;

	static byte[] ReadAll(Stream stream)
	{
		if (stream.CanSeek)
			stream.Position = 0;
		using (var copy = new MemoryStream())
		{
			stream.CopyTo(copy);
			return copy.ToArray();
		}
	}

	public double GetRowCount(IWordFormat format)
	{
		int rowSize = Math.Max(1, format.GetRowSize());
		return Math.Ceiling((double)_Data.Length / rowSize);
	}

	/// <summary>A row at the earlier position, at a fraction of the data, or at the start.</summary>
	public IMemoryPosition CreateCursor(MemoryLocator locator)
	{
		var format = locator.WordFormat;
		int rowSize = Math.Max(1, format.GetRowSize());
		long rows = (long)GetRowCount(format);
		long row = 0;
		if (locator.Position is Cursor cursor)
			row = cursor.Offset / rowSize;
		else if (locator.Source is AddressDataSource address)
			row = (long)Math.Min((ulong)Math.Max(0, rows - 1), address.Address / (ulong)rowSize);
		else if (locator.Fraction is double fraction)
			row = (long)(Math.Max(0, Math.Min(1, fraction)) * Math.Max(0, rows - 1));
		return new Cursor(this, (int)(row * rowSize), format);
	}

	public void WriteValue(IMemoryPosition position, int index, string text, bool isHex)
	{
		if (!_Writable)
			throw new InvalidOperationException("This memory view cannot be changed");
		var cursor = position as Cursor ?? throw new ArgumentException("Invalid position");
		int wordSize = cursor.WordFormat.WordSize;
		int offset = cursor.Offset + index * wordSize;
		byte[] bytes = new byte[wordSize];
		if (isHex)
		{
			if (text.Length != wordSize * 2)
				throw new ArgumentException(string.Format("Hex string length must be {0} characters.", wordSize * 2));
			for (int i = 0; i < wordSize; i++)
				bytes[i] = Convert.ToByte(text.Substring((wordSize - 1 - i) * 2, 2), 16);
		}
		else
		{
			if (text.Length != wordSize)
				throw new ArgumentException(string.Format("Text length must be {0} characters.", wordSize));
			for (int i = 0; i < wordSize; i++)
				bytes[i] = (byte)text[i];
		}
		if (offset < 0 || offset + wordSize > _Data.Length)
			throw new ArgumentOutOfRangeException(nameof(index));
		Array.Copy(bytes, 0, _Data, offset, wordSize);
		_Stream.Position = offset;
		_Stream.Write(bytes, 0, wordSize);
		Changed?.Invoke(this, new StoreChangedEventArgs(false));
	}

	public virtual void Dispose()
	{
		_Stream.Dispose();
	}

	/// <summary>
	/// A row of the stream: the offset of its first byte, and its words. Words that differ from
	/// the bytes the stream started with are marked changed.
	/// </summary>
	public class Cursor : IMemoryPosition
	{
		readonly StreamMemoryDocument _Owner;

		public Cursor(StreamMemoryDocument owner, int offset, IWordFormat format)
		{
			_Owner = owner;
			Offset = offset;
			WordFormat = format;
		}

		public int Offset { get; }
		public IWordFormat WordFormat { get; }
		public string AddressText => Offset.ToString("X8");
		public double Progress => _Owner._Data.Length == 0 ? 0 : (double)Offset / _Owner._Data.Length;

		public ByteBlock[] GetCells()
		{
			int wordSize = Math.Max(1, WordFormat.WordSize);
			int rowSize = Math.Max(wordSize, WordFormat.GetRowSize());
			var data = _Owner._Data;
			int available = Math.Max(0, Math.Min(rowSize, data.Length - Offset));
			int count = (available + wordSize - 1) / wordSize;
			var cells = new ByteBlock[count];
			for (int i = 0; i < count; i++)
			{
				int at = Offset + i * wordSize;
				bool changed = false;
				for (int b = 0; b < wordSize && at + b < data.Length; b++)
					changed |= data[at + b] != _Owner._Original[at + b];
				cells[i] = new ByteBlock(data, at, wordSize, changed ? _Owner._ChangedStatus : null);
			}
			return cells;
		}

		public IMemoryPosition Move(int delta)
		{
			int rowSize = Math.Max(1, WordFormat.GetRowSize());
			long offset = Offset + (long)delta * rowSize;
			if (offset < 0 || offset >= Math.Max(1, _Owner._Data.Length))
				return null;
			return new Cursor(_Owner, (int)offset, WordFormat);
		}

		public int? DistanceTo(IMemoryPosition other)
		{
			if (other is not Cursor cursor || cursor._Owner != _Owner)
				return null;
			int rowSize = Math.Max(1, WordFormat.GetRowSize());
			int difference = Offset - cursor.Offset;
			if (difference % rowSize != 0)
				return null;
			return difference / rowSize;
		}

		public override string ToString() => AddressText;
	}
}

/// <summary>
/// A word format: bytes per word and words per row.
/// </summary>
public class WordFormat : IWordFormat
{
	public WordFormat(int wordSize, int wordsPerRow)
	{
		WordSize = Math.Max(1, wordSize);
		WordsPerRow = Math.Max(1, wordsPerRow);
	}

	public int WordSize { get; }
	public int WordsPerRow { get; }
	public int GetRowSize() => WordSize * WordsPerRow;
}

/// <summary>
/// A text document that shows bytes as a hex dump: one line per row, with the row's address,
/// its words in hex and, when enabled, the bytes as characters ("0000A000  01 02 03 04  ....").
/// The document shows a window of rows from the place it was sent to, loads the rows it shows
/// from sources that load on demand, and is rebuilt when the bytes change.
/// </summary>
public class HexEditorDocument : DravidorDevTools.Editor.EditorDocument
{
	public const int DefaultRowsShown = 256;

	readonly ChunkedStreamBase _Source;
	object _StartSource;
	IMemoryPosition _First;
	int _WordSize = 1;
	int _BytesPerRow = 16;
	bool _ShowCharacters = true;
	bool _Rebuilding;

	public HexEditorDocument(object owner, ChunkedStreamBase source, bool readOnly, object tag)
		: base(owner, null, false, null, tag)
	{
		_Source = source;
		SetReadOnly(readOnly);
		if (_Source != null)
			_Source.Changed += OnSourceChanged;
		Rebuild(true);
	}

	public ChunkedStreamBase Source => _Source;
	public int RowsShown { get; set; } = DefaultRowsShown;
	public bool IsTabStopAtCursor { get; set; }
	public bool ShouldTrackHorizontalScrollBar { get; set; } = true;
	public int WordSize => _WordSize;
	public IWordFormat Format => new WordFormat(_WordSize, Math.Max(1, _BytesPerRow / _WordSize));

	/// <summary>The rows the document shows now, first to last.</summary>
	public IMemoryPosition[] VisibleRows { get; private set; } = Array.Empty<IMemoryPosition>();

	public void SetShowCharacters(bool show)
	{
		if (_ShowCharacters == show)
			return;
		_ShowCharacters = show;
		Rebuild(false);
	}

	public void SetWordSize(int wordSize)
	{
		wordSize = wordSize <= 0 ? 1 : wordSize;
		if (_WordSize == wordSize)
			return;
		_WordSize = wordSize;
		_BytesPerRow = Math.Max(16, wordSize) / wordSize * wordSize;
		Rebuild(true);
	}

	/// <summary>Shows the rows from the place the source names (an AddressDataSource).</summary>
	public void SetDataSource(object startSource)
	{
		_StartSource = startSource;
		Rebuild(true);
	}

	public void ShowMemoryFrom(object startSource) => SetDataSource(startSource);

	/// <summary>Moves the window by a number of rows (negative: towards lower addresses).</summary>
	public void Scroll(int rows)
	{
		var moved = _First?.Move(rows);
		if (moved == null)
			return;
		_First = moved;
		_StartSource = null;
		Rebuild(false);
	}

	/// <summary>Reads the rows again (for sources that load on demand) and shows them.</summary>
	public void Reload() => Rebuild(true);

	void OnSourceChanged(object sender, StoreChangedEventArgs e) => Rebuild(e.Reset);

	void Rebuild(bool requestLoad)
	{
		if (_Rebuilding)
			return;
		_Rebuilding = true;
		try
		{
			var rows = new List<IMemoryPosition>();
			if (_Source != null)
			{
				var format = Format;
				if (_First == null || _StartSource != null || !IWordFormat.HaveSameLayout(_First.WordFormat, format))
					_First = _Source.CreateCursor(new MemoryLocator(format, _First != null && IWordFormat.HaveSameLayout(_First.WordFormat, format) ? _First : null, _First == null && _StartSource == null ? 0.0 : null, _StartSource));
				for (var row = _First; row != null && rows.Count < RowsShown; row = row.Move(1))
				{
					rows.Add(row);
					if (row.GetCells().Length == 0)
						break;
				}
			}
			VisibleRows = rows.ToArray();
			if (requestLoad && _Source is IMemoryDataSource loader && rows.Count > 0)
				loader.ReadRanges(VisibleRows);

			var text = new StringBuilder();
			for (int i = 0; i < rows.Count; i++)
			{
				if (i > 0)
					text.Append('\n');
				text.Append(FormatRow(rows[i]));
			}
			ApplyEdits(this, new[] { new TextEdit(new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(int.MaxValue, int.MaxValue)), text.ToString()) });
		}
		finally
		{
			_Rebuilding = false;
		}
	}

	string FormatRow(IMemoryPosition row)
	{
		var cells = row.GetCells();
		var line = new StringBuilder();
		line.Append(row.AddressText).Append("  ");
		line.Append(string.Join(" ", cells.Select(c => c.Value)));
		if (_ShowCharacters)
		{
			int missing = Math.Max(0, Format.WordsPerRow - cells.Length);
			line.Append(' ', missing * (_WordSize * 2 + 1) + 2);
			foreach (var cell in cells)
				line.Append(ToCharacters(cell.Value));
		}
		return line.ToString();
	}

	/// <summary>The bytes of a word (hex digits, or a placeholder) as printable characters; anything else shows as '.'.</summary>
	static string ToCharacters(string hex)
	{
		var result = new StringBuilder(hex.Length / 2);
		for (int i = 0; i + 1 < hex.Length; i += 2)
		{
			if (byte.TryParse(hex.AsSpan(i, 2), System.Globalization.NumberStyles.HexNumber, null, out byte b) && b >= 0x20 && b < 0x7F)
				result.Append((char)b);
			else
				result.Append('.');
		}
		return result.ToString();
	}
}
