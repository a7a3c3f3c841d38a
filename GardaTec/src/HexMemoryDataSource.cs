/*
 * Presents the memory of a debugged process as rows for a hex view, reading and writing it through
 * the session's reader. A MemoryCursor marks where a row starts and caches that row's decoded
 * cells. ReadRanges collects the cursors that need data into a ReadBatch, which merges touching
 * ranges into single reads and gives each cursor its own slice when a read completes. A generation
 * counter, raised by Close when the session stops or changes, marks every cached row as stale so
 * the next ReadRanges reloads it. Writes and completed loads both raise Changed so the view
 * redraws.
 */
using Dravidor;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

public class HexMemoryDataSource : ITimeFormatter, IHexEditable, ChunkedStreamBase, IDisposable, IMemoryDataSource
{
    private readonly DebuggerSession session;

    /// <summary>
    /// Incremented by Close. Each cursor records the value current when its cells were loaded, and
    /// a mismatch forces a reload.
    /// </summary>
    private int generation;

    private bool enabled;

    public event System.EventHandler<StoreChangedEventArgs> Changed;

    private ulong MaxAddress
    {
        get
        {
            // Falls back to 4 bytes when the session has no reader, so the address space is then
            // 32-bit.
            int pointerSize = ((DebuggerEvaluator)session.GetReader())?.GetPointerSize() ?? 4;
            // Pointer sizes of 8 or more are handled separately because shifting 1 by 64 bits
            // wraps and would not give a mask. With 4 bytes the next line yields (1 << 32) - 1 =
            // 0xFFFFFFFF.
            if (pointerSize >= 8) return ulong.MaxValue;
            return (1uL << pointerSize * 8) - 1;
        }
    }

    /// <summary>
    /// Status attached to cells whose value differs from the previous load, so the view can
    /// highlight changed memory.
    /// </summary>
    private readonly ChunkSource changedStatus = ElementStatusFactory.Create(HexElementStatus.Changed);

    public HexMemoryDataSource(DebuggerSession session)
    {
        this.session = session;
        this.session.AddStateHandler(new System.EventHandler<DisassemblyStateArgs>(OnSessionStateChanged));
    }

    public bool Enabled
    {
        get
        {
            return enabled;
        }

        set
        {
            enabled = value;
        }
    }

    private void OnSessionStateChanged(object sender, DisassemblyStateArgs args)
    {
        if (!Enabled ) return;
        // Reacts only while Enabled. It invalidates all cached rows when the session stops with an
        // active target, or on any session change.
        if (args is DisassemblyStateArgs.SessionStopped && session.GetActiveTarget() != null) Close(); else if (args is DisassemblyStateArgs.SessionChanged) Close();
    }

    private int AddressDigits => (((DebuggerEvaluator)session.GetReader())?.GetPointerSize() ?? 4) * 2;

    /// <summary>
    /// The 2 accounts for the "0x" prefix, so 32-bit targets give a width of 10.
    /// </summary>
    public int AddressWidth => 2 + AddressDigits;

    public string FormatTime(ulong address)
    {
        return string.Format(string.Format("0x{{0:X{0}}}", AddressDigits), address);
    }
    /// <summary>
    /// Returns the address unchanged, so a cursor's Address and Offset always start out equal.
    /// </summary>
    private ulong AdjustAddress(ulong address, IWordFormat format)
    {
        return address;
    }

    /// <summary>
    /// A locator can give a row start in one of three ways, tried in order: an explicit address
    /// source, an existing cursor, or a scroll fraction. If none is present, the cursor starts at
    /// address zero.
    /// </summary>
    public IMemoryPosition CreateCursor(MemoryLocator locator)
    {
        if (locator == null) throw new System.ArgumentNullException("rq");
        if (locator.Source is AddressDataSource source)
        {
            ulong sourceAddress = AdjustAddress(source.Address, locator.WordFormat);
            return new MemoryCursor(this, sourceAddress, source.Address, locator.WordFormat);
        }
        else if (locator.Position is MemoryCursor cursor)
        {
            ulong cursorAddress = AdjustAddress(cursor.Offset, locator.WordFormat);
            return new MemoryCursor(this, cursorAddress, cursor.Offset, locator.WordFormat);
        }
        else if (locator.Fraction is double fraction)
        {
            // The fraction is clamped to [0,1] and scaled over the whole address space. On a
            // 32-bit target, 0.5 * 0xFFFFFFFF truncates to 0x7FFFFFFF.
            if (fraction < 0) fraction = 0;
            if (fraction > 1) fraction = 1;
            ulong offset = (ulong)(fraction * MaxAddress);
            if (offset > MaxAddress) offset = MaxAddress;
            ulong fractionAddress = AdjustAddress(offset, locator.WordFormat);
            return new MemoryCursor(this, fractionAddress, offset, locator.WordFormat);
        }
        else
        {
            return new MemoryCursor(this, 0, 0, locator.WordFormat);
        }

    }

    public void Dispose()
    {
        // Removing a freshly built delegate still detaches the handler, because delegates compare
        // equal when they have the same target and method.
        session.RemoveStateHandler(new System.EventHandler<DisassemblyStateArgs>(OnSessionStateChanged));
    }

    public double GetRowCount(IWordFormat format)
    {
        // Row sizes below 1 are treated as 1, so the division is never by zero. For 0xFFFFFFFF
        // with 16-byte rows the result is ceil(268435455.94) = 268435456.
        int rowSize = format.GetRowSize();
        if (rowSize <= 1) rowSize = 1;
        return System.Math.Ceiling((double)MaxAddress / rowSize);
    }

    public void WriteValue(IMemoryPosition position, int index, string text, bool isHex)
    {
        MemoryCursor cursor = position as MemoryCursor ?? throw new System.Exception("Invalid starting position");

        // Index counts words, not bytes: index 3 with 4-byte words writes at Address + 12.
        ulong address = cursor.Address + (ulong)index * (uint)cursor.WordFormat.WordSize;
        int wordSize = cursor.WordFormat.WordSize;

        if (isHex)
        {
            // Hex input must hold exactly two digits per byte of the word.
            if (text.Length != wordSize * 2) throw new System.ArgumentException(string.Format("Hex string length must be {0} characters.", wordSize * 2));

            byte[] bytes = new byte[wordSize];
            for (int byteIndex = 0; byteIndex < wordSize; byteIndex++)
            {
                // Reads digit pairs from the end of the string, so the bytes are stored low-order
                // first. With word size 2, "1234" is written as 0x34 then 0x12.
                string digits = text.Substring((wordSize - 1 - byteIndex) * 2, 2);
                bytes[byteIndex] = System.Convert.ToByte(digits, 16);
            }
            WriteBytes(address, bytes);
        }
        else
        {
            if (text.Length != wordSize) throw new System.ArgumentException(string.Format("Text length must be {0} characters.", wordSize));
            // Text mode writes one character's low byte, so only 1-byte words are accepted.
            if (wordSize > 1) throw new System.NotImplementedException("Text-mode editing is only supported for 1-byte words.");
            WriteBytes(address, new byte[] { (byte)text[0] });
        }
        // Raised right away. OnWriteCompleted raises Changed a second time once the debugger
        // reports that the write finished.
        Changed?.Invoke(this, new StoreChangedEventArgs(false));
    }

    private void WriteBytes(ulong address, byte[] bytes)
    {
        // The write is asynchronous. Completion only signals a redraw; the next ReadRanges
        // supplies the refreshed bytes.
        session.GetReader().WriteMemory(new AddressExpression.AbsoluteAddress(address), bytes, ReadOptions.None).OnCompleted(OnWriteCompleted);
    }

    public void ReceiveBytes(byte[] bytes)
    {

    }

    public void Close()
    {
        // Marks every cursor's cached cells as out of date without discarding them, so
        // placeholders do not flash before new data arrives.
        generation++;
        Changed?.Invoke(this, new StoreChangedEventArgs(false));
    }

    /// <summary>
    /// A null array is treated as empty. Positions that are not MemoryCursor instances are skipped,
    /// and cursors already loaded for the current generation add nothing to the batch.
    /// </summary>
    public void ReadRanges(IMemoryPosition[] positions)
    {
        ReadBatch batch = new();
        foreach (IMemoryPosition position in positions ?? new IMemoryPosition[0]) (position as MemoryCursor)?.RequestLoad(batch);
        batch.SendRequests(session);
    }

    private void RaiseViewChanged()
    {
        Changed?.Invoke(this, new StoreChangedEventArgs(false));
    }

    private void OnWriteCompleted(int result)
    {
        RaiseViewChanged();
    }

    private class ReadBatch
    {
        public void SendRequests(DebuggerSession session)
        {
            // Issues one read per merged range. If the session has no reader, each Load returns
            // without reading.
            foreach (PendingRange range in ranges) range.Load(session.GetReader());
        }

        public void AddRange(ulong start, int length, System.Action<MemoryChunk> callback)
        {
            // Limits are exclusive, so a request of 16 bytes at 0x100 covers 0x100 up to but not
            // including 0x110.
            ulong rangeStart = start, rangeLimit = start + (ulong)length;

            foreach (PendingRange range in ranges)
            {
                // Ranges that overlap or just touch are merged, so [0,16) and [16,32) become a
                // single read of [0,32). Only the first match is widened; other stored ranges are
                // not merged with it.
                if (rangeStart <= range.Limit && rangeLimit >= range.Start)
                {
                    range.Start = System.Math.Min(rangeStart, range.Start);
                    range.Limit = System.Math.Max(rangeLimit, range.Limit);
                    // The callback keeps its own requested bounds, so it later receives only its
                    // part of the widened read.
                    if (callback != null) range.callbacks.Add(new PendingRange.RegisteredCallback(rangeStart, rangeLimit, callback));
                    return;
                }
            }

            PendingRange newRange = new(rangeStart, rangeLimit);
            if (callback != null) newRange.callbacks.Add(new PendingRange.RegisteredCallback(rangeStart, rangeLimit, callback));
            ranges.Add(newRange);
        }

        private readonly System.Collections.Generic.List<PendingRange> ranges = new();

        private class PendingRange
        {
            public ulong Start;

            public ulong Limit;

            private IDeferredResult<IMemoryResult> pendingRead;

            public int Length
            {
                get
                {
                    return (int)(Limit - Start);
                }
            }

            public readonly System.Collections.Generic.List<RegisteredCallback> callbacks = new();

            public PendingRange(ulong start, ulong limit)
            {
                Start = start;
                Limit = limit;
            }

            public override string ToString()
            {
                return string.Format("0x{0:x8}..0x{1:x8}", Start, Limit);
            }

            internal void Load(IMemoryReader reader)
            {
                if (reader == null) return;
                pendingRead = reader.ReadMemory(new AddressExpression.AbsoluteAddress(Start), Length, ReadOptions.None);
                pendingRead.OnCompleted(OnDataLoaded);
            }

            /// <summary>
            /// A missing result is treated as zero bytes, so every callback still runs and its row
            /// is filled with unavailable markers.
            /// </summary>
            private void OnDataLoaded(IMemoryResult result)
            {
                byte[] data = result.GetBytes() ?? new byte[0];

                foreach (RegisteredCallback registered in callbacks)
                {
                    // Gives each callback a slice: with range start 0, a callback for [16,32) and
                    // 20 bytes read, offset is 16 and length is min(16, 20 - 16) = 4, so the chunk
                    // spans 16 to 20.
                    int offset = (int)(registered.RangeStart - Start);
                    if (offset >= 0)
                    {
                        // Clipped to the bytes actually returned and never negative, so a short
                        // read yields a shorter or empty chunk.
                        int length = System.Math.Max(0, System.Math.Min((int)(registered.RangeLimit - registered.RangeStart), data.Length - offset));
                        registered.Callback?.Invoke(new MemoryChunk(data, offset, offset + length));
                    }
                }
            }

            /// <summary>
            /// Value type with member-wise equality and hashing over the start, limit and callback,
            /// and a ToString that prints all three.
            /// </summary>
            public struct RegisteredCallback : System.IEquatable<RegisteredCallback>
            {
                private ulong rangeStart;

                private ulong rangeLimit;

                private System.Action<MemoryChunk> callback;
                public RegisteredCallback(ulong rangeStart, ulong rangeLimit, System.Action<MemoryChunk> callback)
                {
                    this.rangeStart = rangeStart;
                    this.rangeLimit = rangeLimit;
                    this.callback = callback;
                }

                public ulong RangeStart
                {
                    readonly get
                    {
                        return rangeStart;
                    }

                    set
                    {
                        rangeStart = value;
                    }
                }

                public ulong RangeLimit
                {
                    readonly get
                    {
                        return rangeLimit;
                    }

                    set
                    {
                        rangeLimit = value;
                    }
                }

                public System.Action<MemoryChunk> Callback
                {
                    readonly get
                    {
                        return callback;
                    }

                    set
                    {
                        callback = value;
                    }
                }

                public override readonly string ToString()
                {
                    StringBuilder builder = new();

                    builder.Append("RegisteredCallback");
                    builder.Append(" { ");
                    if (PrintMembers(builder)) builder.Append(' ');
                    builder.Append('}');

                    return builder.ToString();
                }

                private readonly bool PrintMembers(StringBuilder builder)
                {
                    builder.Append("RangeStart = ");
                    builder.Append(RangeStart);
                    builder.Append(", RangeLimit = ");
                    builder.Append(RangeLimit);
                    builder.Append(", Callback = ");
                    builder.Append(Callback);
                    return true;
                }

                public static bool operator !=(RegisteredCallback left, RegisteredCallback right)
                {
                    return !(left == right);
                }

                public static bool operator ==(RegisteredCallback left, RegisteredCallback right)
                {
                    return left.Equals(right);
                }

                public override readonly int GetHashCode()
                {
                    return ((System.Collections.Generic.EqualityComparer<ulong>.Default.GetHashCode(rangeStart) * -1521134295 + System.Collections.Generic.EqualityComparer<ulong>.Default.GetHashCode(rangeLimit)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Action<MemoryChunk>>.Default.GetHashCode(callback));
                }

                public override readonly bool Equals(object other)
                {
                    return (other is RegisteredCallback && Equals((RegisteredCallback)other));
                }

                public readonly bool Equals(RegisteredCallback other)
                {
                    return (((System.Collections.Generic.EqualityComparer<ulong>.Default.Equals(rangeStart, other.rangeStart) && System.Collections.Generic.EqualityComparer<ulong>.Default.Equals(rangeLimit, other.rangeLimit)) && System.Collections.Generic.EqualityComparer<System.Action<MemoryChunk>>.Default.Equals(callback, other.callback)));
                }

                public readonly void Deconstruct(out ulong rangeStart, out ulong rangeLimit, out System.Action<MemoryChunk> callback)
                {
                    rangeStart = RangeStart;
                    rangeLimit = RangeLimit;
                    callback = Callback;
                }
            }
        }
    }

    /// <summary>
    /// One row of the view, starting at Address. Offset is the position in the address space used
    /// for the scroll Progress. Cells stay null until the first load finishes.
    /// </summary>
    private class MemoryCursor : IMemoryPosition, IRangeLoadable
    {
        private readonly HexMemoryDataSource owner;

        public readonly ulong Address;

        public readonly ulong Offset;

        private readonly IWordFormat format;

        private readonly int byteCount;

        private ByteBlock[] cells;

        private int cellsGeneration;

        private MemoryChunk lastChunk;
        public MemoryCursor(HexMemoryDataSource owner, ulong address, ulong offset, IWordFormat format)
        {
            if (format.GetRowSize() == 0) throw new System.ArgumentException("Invalid word width");
            this.owner = owner;
            Address = address;
            Offset = offset;
            this.format = format;
            int count = this.format.GetRowSize();
            // Shortens the last row so it does not run past MaxAddress. On a 32-bit target,
            // Address 0xFFFFFFF8 with 16-byte rows leaves remaining 7, so byteCount is min(16, 8)
            // = 8.
            ulong remaining = this.owner.MaxAddress - Address;


            if (remaining < 1073741823) count = System.Math.Min(count, (int)remaining + 1);
            byteCount = count;
        }

        public override string ToString()
        {
            return AddressText;
        }
        public string AddressText
        {
            get
            {
                return owner.FormatTime(Address);
            }
        }

        public IWordFormat WordFormat
        {
            get
            {
                return format;
            }
        }

        public double Progress
        {
            get
            {
                return Offset / (double)owner.MaxAddress;
            }
        }

        public ByteBlock[] GetCells()
        {
            if (cells != null) return cells;
            // Rounds up to whole words: 6 bytes with 4-byte words give 2 cells. Until data
            // arrives, '.' placeholders are returned and not cached.
            int cellCount = (byteCount + format.WordSize - 1) / format.WordSize;
            ByteBlock[] placeholders = new ByteBlock[cellCount];
            for (int index = 0; index < cellCount; index++) placeholders[index] = new ByteBlock('.', format.WordSize);
            return placeholders;
        }

        public IMemoryPosition Move(int delta)
        {
            uint rowSize = (uint)format.GetRowSize();
            if (rowSize == 0) return null;

            ulong maxAddress = owner.MaxAddress;
            if (Address > maxAddress) return null;
            // Counts the whole rows available before and after the cursor, so the move cannot go
            // below zero or past MaxAddress. With 16-byte rows at Address 32, rowsBefore is 2, so
            // delta -3 returns null and delta -2 lands on address 0.
            ulong rowsBefore = Address / rowSize;

            ulong rowsAfter = (maxAddress - Address) / rowSize;

            if (delta < 0 && rowsBefore < 2147483647 && -delta > (int)rowsBefore) return null;
            if (delta > 0 && rowsAfter < 2147483647 && delta > (int)rowsAfter) return null;

            ulong newAddress = Address + (ulong)delta * rowSize;
            if (newAddress < 0 || newAddress > owner.MaxAddress) return null;

            return new MemoryCursor(owner, newAddress, Offset + (ulong)delta * rowSize, format);
        }

        public int? DistanceTo(IMemoryPosition other)
        {
            if (other is MemoryCursor cursor)
            {
                // The unsigned difference cast to long gives a negative value when the other
                // cursor is higher. The result is clamped to the int range, and null is returned
                // when the two rows are not a whole number of rows apart.
                long difference = (long)(Address - cursor.Address);
                long rows = difference / format.GetRowSize();
                if (rows > 2147483647) return 2147483647;
                if (rows < -2147483648) return -2147483648;
                if (difference % format.GetRowSize() != 0) return null;
                return (int)rows;
            }
            return null;
        }

        internal void RequestLoad(ReadBatch batch)
        {
            // Skips cursors whose cells were loaded in the current generation, so repeated
            // ReadRanges calls do not re-read unchanged rows.
            if (cells != null && cellsGeneration == owner.generation) return;
            batch.AddRange(Address, byteCount, OnChunkLoaded);
        }

        private void OnChunkLoaded(MemoryChunk chunk)
        {
            format.GetRowSize();

            byte[] data = chunk.Data ?? new byte[0];
            int cellCount = (byteCount + format.WordSize - 1) / format.WordSize;
            // Counts partial trailing words as loaded: 6 bytes with 4-byte words give 2 loaded
            // cells.
            int loadedCount = (chunk.GetLength() + format.WordSize - 1) / format.WordSize;

            ByteBlock[] newCells = new ByteBlock[cellCount];

            for (int index = 0; index < loadedCount; index++)
            {
                newCells[index] = new ByteBlock(data, chunk.Offset + index * format.WordSize, format.WordSize, null);
                // A cell is marked changed when it differs from the cell at the same index in the
                // previous load. The first load marks nothing.
                if (cells != null && cells.TryGet(index).Value != newCells[index].Value) newCells[index].Status = owner.changedStatus;
            }

            // Cells past the returned data are filled with 'X' to show memory that could not be
            // read.
            for (int index = loadedCount; index < cellCount; index++) newCells[index] = new ByteBlock('X', format.WordSize);

            cells = newCells;
            cellsGeneration = owner.generation;
            lastChunk = chunk;
            owner.RaiseViewChanged();
        }

        public ulong? GetCellAddress(int index, bool end)
        {
            // Index counts words. Index 2 with 4-byte words gives Address + 8, and with end set
            // gives the exclusive end, Address + 12.
            ulong address = Address + (uint)(index * format.WordSize);
            if (end) address += (uint)format.WordSize;
            return address;
        }

        public int WriteTo(System.IO.Stream stream, int firstCell, int lastCell)
        {
            // Copies cells [firstCell, lastCell) from the most recent chunk. It returns -1 while
            // no chunk data is held or the range goes past the bytes loaded, and otherwise returns
            // the number of bytes written.
            if (lastChunk.Data == null) return -1;
            int start = firstCell * format.WordSize;
            int end = lastCell * format.WordSize;
            if (end > lastChunk.GetLength()) return -1;
            stream.Write(lastChunk.Data, lastChunk.Offset + start, end - start);
            return end - start;
        }

        public IMemoryPosition GetAlignedStart()
        {
            // Only a cursor that lies inside the first row, above zero, gets a replacement at
            // address zero. In every other case it returns null.
            if (Address > 0) if (Address < (ulong)(long)format.GetRowSize()) return new MemoryCursor(owner, 0, 0, format);
            return null;
        }
    }
}
