/*
 * Keeps appended bytes in an ordered list of chunks, with each byte tagged by its source, and
 * exposes them as rows whose width comes from the current word format. AppendData fills the last
 * chunk or opens a new one. CreateCursor and GetRowCount first apply the requested format; a
 * layout change resets the row width, bumps the version and renumbers every chunk's rows. Chunks
 * read the shared row width from the store, and cursors carry the version they were made under, so
 * stale cursors are not reused. Cursors read word cells from their chunk and step row by row
 * across chunk boundaries through the store's chunk list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dravidor.Core.Collections;
using Dravidor.Core.Tools;

public class ChunkedRowStore : ChunkedStreamBase
{
	IWordFormat _format;
	int _version;
	/// <summary>
	/// Never empty after construction, because Reset always leaves one empty chunk; each chunk's
	/// Index equals its position here.
	/// </summary>
	List<Chunk2> _packs = new List<Chunk2>();
	/// <summary>
	/// Bytes per row, at least 1; chunks divide their byte counts by it.
	/// </summary>
	int _bytesPackedTogether = 1;

	public ChunkedRowStore()
	{
		// Creates the single empty chunk that AppendData relies on, since it reads the last chunk
		// without checking.
		Reset();
	}

	public byte[] ToArray()
	{
		using (var stream = new MemoryStream())
		{
			foreach (var pack in _packs)
				pack.WriteTo(stream);
			return stream.ToArray();
		}
	}

	/// <summary>
	/// A row count, not a byte count: the last chunk's first row plus its rows, which covers all
	/// chunks because rows are numbered cumulatively. An empty store reports 1, since an empty
	/// chunk counts as one row.
	/// </summary>
	private long BinarySize
	{
		get
		{
			if (_packs.Count == 0)
				return 0;
			var lastPack = _packs[_packs.Count - 1];
			return lastPack.Summary.FirstRow + lastPack.Summary.RowCount;
		}
	}

	public int RecordSize => 8;

	public event EventHandler<StoreChangedEventArgs> Changed;

	/// <summary>
	/// Renumbers rows from zero after the row width changes. With chunks of 10 and 6 bytes at width
	/// 4, they get 3 rows from row 0 and 2 rows from row 3.
	/// </summary>
	private void UpdateRowsInPacks()
	{
		long totalRows = 0;

		foreach (var packs in _packs)
		{
			packs.UpdateSummary(totalRows);
			totalRows += packs.Summary.RowCount;
		}
	}

	/* this is the method responcible for adding
	 * a sequence of bytes in several different ways*/
	public void AppendData(byte[] data, int size, ChunkSource source, bool forceNextPack)
	{
		// Only the last chunk receives bytes. Once it has a chunk-level source, new data goes into
		// a fresh chunk so that source does not cover it.
		var pack = _packs[_packs.Count - 1];
		if (pack.HasSource)
			forceNextPack = true;
		// The first chunk, while still empty, is filled in place even when a new chunk is forced,
		// so no empty chunk is left at the front.
		if ((_packs.Count == 1 && _packs[0].ByteCount == 0) || !forceNextPack)
		{
			pack.AddBytes(data, size, source);
		}
		else
		{
			// The new chunk starts right after the last one in both bytes and rows.
			long totalOffset = pack != null ? pack.StartByte + pack.ByteCount : 0;
			long totalRows = pack != null ? pack.Summary.FirstRow + pack.Summary.RowCount : 0;

			var newPack = new Chunk2(this, totalOffset, totalRows, _packs.Count);
			newPack.AddBytes(data, size, source);
			_packs.Add(newPack);
		}
		Changed?.Invoke(this, new StoreChangedEventArgs(false));
	}

	private void SetBytesPackedTogether(IWordFormat format)
	{
		if (IWordFormat.HaveSameLayout(format, _format))
			return;
		_format = format;
		// A non-positive row size falls back to one byte per row.
		_bytesPackedTogether = format.GetRowSize() > 0 ? format.GetRowSize() : 1;
		// Cursors carrying an older version are not reused by CreateCursor, and DistanceTo
		// returns null when comparing across versions.
		_version++;
		UpdateRowsInPacks();
	}

	/// <summary>
	/// Scans for the chunk whose row range holds pos, then clamps the row into it. With chunks of 3
	/// and 5 rows, pos 5 gives row 2 of the second chunk, pos 20 gives its row 4, and a negative
	/// pos gives row 0 of the first.
	/// </summary>
	private ChunkCursor FindRowByPack(long pos, IWordFormat format)
	{
		if (_packs.Count == 0)
		{
			return null;
		}
		for (int i = 0; i < _packs.Count; i++)
		{
			var pack = _packs[i];
			long pas = pack.Summary.FirstRow + pack.Summary.RowCount;
			if ((pos < pas) || (i == _packs.Count - 1))
			{
				long rowNum = pos - pack.Summary.FirstRow;
				rowNum = Math.Max(0, Math.Min(rowNum, pack.Summary.RowCount - 1));
				return pack.CursorAt(rowNum, format, _version);
			}
		}
		return null;
	}

	public IMemoryPosition CreateCursor(MemoryLocator query)
	{
		// The format is applied first, so a layout change bumps the version before the check
		// below, and older cursors fall through to the other paths.
		SetBytesPackedTogether(query.WordFormat);

		if (_packs.Count == 0)
			return null;

		var pt = query.Position as ChunkCursor;
		// A current cursor is rebuilt at the same row with the query's format, clamped inside its
		// chunk.
		if (pt != null && pt.Version == _version)
		{
			var rn = pt.RowInChunk;
			rn = Math.Max(0, Math.Min(rn, pt.Chunk.Summary.RowCount - 1));
			return pt.Chunk.CursorAt(rn, query.WordFormat, _version);
		}

		if (query.Fraction.HasValue)
		{
			var totalRows = BinarySize;
			// The fraction is scaled to a row and truncated: 0.5 of 8 rows is row 4.
			long pos = (long)(query.Fraction.Value * totalRows);
			return FindRowByPack(pos, query.WordFormat);
		}

		return _packs[0].CursorAt(0, query.WordFormat, _version);
	}

	public double GetRowCount(IWordFormat format)
	{
		SetBytesPackedTogether(format);
		return BinarySize;
	}

	public void Reset()
	{
		// Invalidates all cursors and raises Changed with true, unlike the other notifications.
		_packs.Clear();
		_packs.Add(new Chunk2(this, 0, 0, 0));
		_version++;

		Changed?.Invoke(this, new StoreChangedEventArgs(true));
	}

	protected void SetSource(ChunkSource source)
	{
		// Only chunks that hold bytes get the source. When the last chunk holds bytes, the next
		// AppendData therefore opens a new chunk.
		foreach (var pack in _packs)
		{
			if (pack.ByteCount > 0)
				pack.SetSource(source);
		}
		Changed?.Invoke(this, new StoreChangedEventArgs(false));
	}

	private struct ChunkSummary : IEquatable<ChunkSummary>
	{
		private long _numberOfRows;

		private long _dataRowNum;

		public ChunkSummary(long numOfRows, long dataRowNum)
		{
			_numberOfRows = numOfRows;
			_dataRowNum = dataRowNum;
		}

		public long RowCount
		{
			get
			{
				return _numberOfRows;
			}
			set
			{
				_numberOfRows = value;
			}
		}

		public long FirstRow
		{
			get
			{
				return _dataRowNum;
			}
			set
			{
				_dataRowNum = value;
			}
		}

		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("ChunkSummary");
			stringBuilder.Append(" { ");
			if (this.PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			builder.Append("NumberOfRows = ");
			builder.Append(this.RowCount.ToString());
			builder.Append(", FirstRowNumber = ");
			builder.Append(this.FirstRow.ToString());
			return true;
		}

		public static bool operator !=(ChunkSummary left, ChunkSummary right)
		{
			return !(left == right);
		}

		public static bool operator ==(ChunkSummary left, ChunkSummary right)
		{
			return left.Equals(right);
		}

		public override int GetHashCode()
		{
			return EqualityComparer<long>.Default.GetHashCode(this._numberOfRows) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this._dataRowNum);
		}

		public override bool Equals(object other)
		{
			return other is ChunkSummary && this.Equals((ChunkSummary)other);
		}

		public bool Equals(ChunkSummary other)
		{
			return EqualityComparer<long>.Default.Equals(this._numberOfRows, other._numberOfRows) && EqualityComparer<long>.Default.Equals(this._dataRowNum, other._dataRowNum);
		}

		public void Deconstruct(out long rowCount, out long firstRow)
		{
			rowCount = this.RowCount;
			firstRow = this.FirstRow;
		}
	}

	/// <summary>
	/// One run of appended bytes, each stored with its own source, plus an optional chunk-level
	/// source.
	/// </summary>
	private class Chunk2
	{
		private readonly ChunkedRowStore _store;

		public readonly long StartByte;

		public readonly int Index;

		public ChunkSummary Summary;

		private ChunkSource _source;

		public int ByteCount => _dataArray.Length;

		public bool HasSource => _source != null;

		private readonly CompactArray<ChunkByte> _dataArray = new CompactArray<ChunkByte>(1024, 4, 3);

		public Chunk2(ChunkedRowStore store, long dataOffset, long totalRows, int index)
		{
			_store = store;
			StartByte = dataOffset;
			Index = index;
			Summary = new ChunkSummary(0L, totalRows);
		}

		public void AddBytes(byte[] data, int size, ChunkSource source)
		{
			// Takes only the first size bytes and tags each one with the source. It then recounts
			// rows and keeps the first row.
			_dataArray.AddRange(DataExtensions.ArraySelect(data.Take(size), b => new ChunkByte(b, source)));
			UpdateSummary(Summary.FirstRow);
		}

		public void WriteTo(Stream stream)
		{
			for (int i = 0; i < _dataArray.Length; i++)
			{
				stream.WriteByte(_dataArray.TryGet(i).Value);
			}
		}

		public void SetSource(ChunkSource source)
		{
			_source = source;
		}

		/// <summary>
		/// Reports the chunk-level source if one is set, otherwise the first non-null per-byte
		/// source in the range. A non-positive size gives an empty array.
		/// </summary>
		public byte[] ReadBytes(int offset, int size, out ChunkSource source)
		{
			source = _source;
			if (size <= 0)
			{
				return new byte[0];
			}

			var result = new byte[size];
			for (int i = 0; i < size; i++)
			{
				var data = _dataArray.TryGet(offset + i);
				if (source == null)
				{
					source = data.Source;
				}
				result[i] = data.Value;
			}

			return result;
		}

		public void UpdateSummary(long firstRow)
		{
			int bytePacking = this._store._bytesPackedTogether;
			// Rounds up so that a partial last row counts: 10 bytes at 4 per row give 3 rows. An
			// empty chunk still counts as one row.
			long rowCount = (this.ByteCount + bytePacking - 1) / bytePacking;
			if (rowCount < 1L)
			{
				rowCount = 1L;
			}
			this.Summary = new ChunkSummary(rowCount, firstRow);
		}

		public ChunkCursor CursorAt(long rowInChunk, IWordFormat format, int version)
		{
			// Row 2 at 4 bytes per row starts at byte 8 of the chunk; the absolute row adds the
			// chunk's first row.
			int byteOffset = (int)rowInChunk * this._store._bytesPackedTogether;
			return new ChunkCursor(this._store, this, rowInChunk, byteOffset, this.Summary.FirstRow + rowInChunk, version, format);
		}

		public override string ToString()
		{
			return string.Format("Chunk #{0} ({1} rows)", this.Index, this.Summary.RowCount);
		}

		private struct ChunkByte
		{
			public readonly byte Value;

			public readonly ChunkSource Source;

			public ChunkByte(byte value, ChunkSource source)
			{
				this.Value = value;
				this.Source = source;
			}

			public override string ToString()
			{
				return this.Value.ToString("X2");
			}
		}
	}

	/// <summary>
	/// Position of one row in one chunk, fixed to a format and a store version; moving yields a new
	/// cursor.
	/// </summary>
	private class ChunkCursor : IMemoryPosition
	{
		private readonly ChunkedRowStore _store;

		public readonly Chunk2 Chunk;

		public readonly long RowInChunk;

		public readonly int ByteOffset;

		public readonly long AbsoluteRow;

		public readonly int Version;

		private readonly IWordFormat _format;

		public ChunkCursor(ChunkedRowStore store, Chunk2 chunk, long rowInChunk, int byteOffset, long absoluteRow, int version, IWordFormat format)
		{
			_store = store;
			Chunk = chunk;
			RowInChunk = rowInChunk;
			ByteOffset = byteOffset;
			AbsoluteRow = absoluteRow;
			Version = version;
			_format = format;
		}

		public string AddressText => (Chunk.StartByte + ByteOffset).ToString("X8");

		public IWordFormat WordFormat => _format;

		public double Progress
		{
			get
			{
				var totalRows = _store.BinarySize;
				return totalRows == 0 ? 0 : (double)AbsoluteRow / totalRows;
			}
		}

		public ByteBlock[] GetCells()
		{
			// Words that fit in the chunk from this offset, rounded up, capped at the words of a
			// row. With 10 bytes left and a word size of 4 that is 3 words, before the cap.
			int count = Math.Min((Chunk.ByteCount - ByteOffset + WordFormat.WordSize - 1) / WordFormat.WordSize, WordFormat.WordsPerRow);
			ByteBlock[] array = new ByteBlock[count];
			for (int i = 0; i < count; i++)
			{
				ChunkSource source;
				// Each cell holds one word read from successive offsets, with the source that
				// ReadBytes reports for it.
				byte[] bytes = Chunk.ReadBytes(ByteOffset + i * WordFormat.WordSize, WordFormat.WordSize, out source);
				array[i] = new ByteBlock(bytes, 0, WordFormat.WordSize, source);
			}
			return array;
		}

		public IMemoryPosition Move(int delta)
		{
			if (delta == 0)
			{
				return this;
			}
			Chunk2 chunk = this.Chunk;
			long row = this.RowInChunk;
			if (delta > 0)
			{
				long remaining = delta;
				for (;;)
				{
					// These are the rows after this one in the current chunk. Exceeding them
					// spends them plus one to reach row 0 of the next chunk: from row 3 of a 5-row
					// chunk, a step of 4 ends on row 2 of the next chunk.
					long rowsAfter = chunk.Summary.RowCount - 1L - row;
					if (remaining <= rowsAfter)
					{
						break;
					}
					if (chunk.Index >= this._store._packs.Count - 1)
					{
						// Stepping past the last row of the last chunk gives null, not a clamped
						// cursor.
						return null;
					}
					remaining -= rowsAfter + 1L;
					chunk = this._store._packs[chunk.Index + 1];
					row = 0L;
				}
				return chunk.CursorAt(row + remaining, this.WordFormat, this.Version);
			}
			// Backward steps mirror this, landing on the previous chunk's last row. A step that
			// goes before row 0 of the first chunk gives null.
			long back = -(long)delta;
			for (;;)
			{
				long rowsBefore = row;
				if (back <= rowsBefore)
				{
					break;
				}
				if (chunk.Index <= 0)
				{
					return null;
				}
				back -= rowsBefore + 1L;
				chunk = this._store._packs[chunk.Index - 1];
				row = chunk.Summary.RowCount - 1L;
			}
			return chunk.CursorAt(row - back, this.WordFormat, this.Version);
		}

		public int? DistanceTo(IMemoryPosition other)
		{
			ChunkCursor cursor = other as ChunkCursor;
			// Only cursors of the same store and version compare. The result is this row minus the
			// other, narrowed to int.
			if (cursor != null && cursor._store == this._store && cursor.Version == this.Version)
			{
				return (int)(this.AbsoluteRow - cursor.AbsoluteRow);
			}
			return null;
		}

		public override string ToString()
		{
			return string.Format("(chunk {0}, row {1})", this.Chunk.Index, this.RowInChunk);
		}
	}
}
