/*
 * Collects per-address instruction records from debugger result payloads, turns file names,
 * function names and instruction texts into index tables, and writes them as a versioned binary
 * snapshot that loads back into a read-only lookup. ApplyDebugInfo merges each payload into the
 * recs dictionary, so data-collection and instruction-recording payloads for the same address fill
 * different fields of one InstructionEntry. Save hands recs and the three string tables to
 * RecordingSerializer, which orders entries by address and delta-encodes them. Load reverses that
 * into a RecordingSnapshot that maps addresses to entries and (file, line) pairs to addresses.
 * Source locations seen live are also kept, so ResolveAddress can answer before any save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DravidorDevTools.Debugging;

/// <summary>
/// Serves as the live address resolver while a recording is being built; its state grows only
/// through ApplyDebugInfo.
/// </summary>
class RecordingIndex : IDebugAddressResolver
{
    readonly IDebuggerFileMapping fileMapping;
    /// <summary>
    /// Keyed by instruction address. Each entry is read, changed and stored back because
    /// InstructionEntry is a struct, so changing the local copy alone would not update the
    /// dictionary.
    /// </summary>
    readonly Dictionary<ulong, InstructionEntry> recs = new Dictionary<ulong, InstructionEntry>();
    /// <summary>
    /// The file and function tables store zero-based positions and hand out position + 1, while the
    /// text table stores values that already start at 1; serialization relies on these two layouts.
    /// </summary>
    readonly Dictionary<string, int> instrTextIndices = new Dictionary<string, int>(), instrFileNameIndices = new Dictionary<string, int>(), instrFunctions = new Dictionary<string, int>();
    /// <summary>
    /// Maps each valid source location from an instruction recording to its address; a later
    /// instruction at the same location replaces the earlier one.
    /// </summary>
    Dictionary<DebuggerSourceLocation, ulong> _locationToAddress = new Dictionary<DebuggerSourceLocation, ulong>();
    public RecordingIndex(IDebuggerFileMapping mapping) { fileMapping = mapping; }
    RecordingIndex() { fileMapping = null; }
    /// <summary>
    /// Returns the one-based index for name, adding it at the next zero-based position if it is
    /// new; null gives 0. Example: the first two new names get 1 and 2, and asking for the first
    /// again gives 1.
    /// </summary>
    int GetOrAddIndex(Dictionary<string, int> indices, string name)
    {
        if (name == null) return 0;
        if (indices.TryGetValue(name, out var ret)) return ret + 1;
        var r = indices.Count;
        indices[name] = r;
        return r + 1;
    }
    /// <summary>
    /// Unlike GetOrAddIndex, the stored value is the returned one: the first new text is stored and
    /// returned as 1, the second as 2, and null gives 0, so slot 0 of the written text table stays
    /// unused.
    /// </summary>
    int GetTextIndex(string text)
    {
        if (text == null) return 0;
        if (instrTextIndices.TryGetValue(text, out var ret))
            return ret;
        ret = instrTextIndices.Count + 1; instrTextIndices[text] = ret;
        return ret;
    }
    public void Save(Stream stream) => RecordingSerializer.WriteSnapshot(stream, recs, instrFileNameIndices, instrFunctions, instrTextIndices);
    public static RecordingSnapshot Load(ref TraceStream stream)
    {
        return RecordingSerializer.ReadSnapshot(ref stream);
    }
    /// <summary>
    /// Reads the address of each payload element. A new address starts from a zeroed entry, and
    /// fields this payload doesn't supply keep their earlier values.
    /// </summary>
    public void ApplyDebugInfo(IResultPayload payload)
    {
        if (payload is IResultPayload.DataCollection)      //data collection
        {
            var dataCollection = (IResultPayload.DataCollection)payload;
            // A missing collection or type list ends the call without changes.
            if (dataCollection.collectedDataPoints?.pointTypes == null) return;
            foreach (var var in dataCollection.collectedDataPoints.pointTypes)
            {
                var addr = var.GetAddress();
                if (!addr.HasValue) continue;
                var address = addr.Value;
                recs.TryGetValue(address, out var rec);
                // Only the name indices are set here; text, source, line and length come from
                // instruction recordings.
                rec.FileNameIndex = GetOrAddIndex(instrFileNameIndices, var.FileName);
                rec.FunctionNameIndex = GetOrAddIndex(instrFunctions, var.FunctionName);
                recs[address] = rec;
            }
        }
        else if (payload is IResultPayload.InstructionRecording) //instruction recording
        {
            var exec = (IResultPayload.InstructionRecording)payload;
            // If either array is null the payload is skipped; otherwise the arrays are paired by
            // position up to the shorter length, so extra items in the longer one are ignored.
            if (exec.instructionAddresses == null || exec.instructions == null) return;
            int count = Math.Min(exec.instructionAddresses.Length, exec.instructions.Length);
            for (int i = 0; i < count; i++)
            {
                var addr = exec.instructionAddresses[i].GetAddress();
                // Elements whose address cannot be obtained are skipped entirely.
                if (!addr.HasValue) continue;
                var address = addr.Value;
                recs.TryGetValue(address, out var rec);

                var instruction = exec.instructions[i];
                rec.TextIndex = GetTextIndex(instruction.text);
                rec.Address = instruction.address;
                // Stores the start index of the mapped source file's line information, or -1 when
                // the lookup returns null.
                rec.SourceFileIndex = fileMapping.LookupSourceFile(instruction.location.File, instruction.directoryHint)?.LineInformationStartIndex ?? -1;
                rec.LineNumber = instruction.location.OneBasedLine;
                rec.InstructionLength = instruction.length;

                // Only valid locations feed ResolveAddress; instructions with invalid ones still
                // get an entry in recs.
                if (instruction.location.IsValid)
                    _locationToAddress[instruction.location] = address;

                recs[address] = rec;
            }
        }
    }
    /// <summary>
    /// Returns null for a location never seen in a valid instruction recording.
    /// </summary>
    public ulong? ResolveAddress(DebuggerSourceLocation location) { return _locationToAddress.TryGetValue(location, out var ret) ? ret : null; }
    /// <summary>
    /// Per-address record. Write and Read must list the fields in the same order, since the stream
    /// carries no field tags.
    /// </summary>
    public struct InstructionEntry
    {
        public int FileNameIndex;  //index in file names, +1, 0 when non existing
        public int FunctionNameIndex; //index in function names, +1, 0 when non existing
        public int TextIndex; //index in instruction texts, 0 when non existing
        public ulong Address;
        public int SourceFileIndex;  //index of the source file, -1 when non existing
        public int LineNumber;
        public uint InstructionLength;

        public void Write(DebugInfoWriter writer)
        {
            writer.WriteVariableSizeLong(FileNameIndex);
            writer.WriteVariableSizeLong(FunctionNameIndex);
            writer.WriteVariableSizeLong(TextIndex);
            writer.WriteVariableSizeLong((long)Address);
            // Only this field, the one that may be -1, is written with the extra true flag; Read
            // passes the same flag, and the two must stay paired.
            writer.WriteVariableSizeLong(SourceFileIndex, true);
            writer.WriteVariableSizeLong(LineNumber);
            writer.WriteVariableSizeLong(InstructionLength);
        }
        public static InstructionEntry Read(ref TraceStream stream)
        {
            InstructionEntry ret;
            ret.FileNameIndex = (int)stream.ReadVariableSizeLong();
            ret.FunctionNameIndex = (int)stream.ReadVariableSizeLong();
            ret.TextIndex = (int)stream.ReadVariableSizeLong();
            ret.Address = (ulong)stream.ReadVariableSizeLong();
            ret.SourceFileIndex = (int)stream.ReadVariableSizeLong(true);
            ret.LineNumber = (int)stream.ReadVariableSizeLong();
            ret.InstructionLength = (uint)stream.ReadVariableSizeLong();
            return ret;
        }
    }
    /// <summary>
    /// Hashable (source file index, line) pair used as the snapshot's reverse lookup key; equality
    /// compares both fields.
    /// </summary>
    public struct SourceLocationKey : IEquatable<SourceLocationKey>
    {
        private int fileIndex;
        private int lineNumber;
        public SourceLocationKey(int fileIndex, int lineNumber)
        {
            this.fileIndex = fileIndex;
            this.lineNumber = lineNumber;
        }
        public int FileIndex { readonly get => fileIndex; set => fileIndex = value; }
        public int LineNumber { readonly get => lineNumber; set => lineNumber = value; }
        /// <summary>
        /// Produces text such as SourceLocationKey { FileIndex = 3, LineNumber = 12 }.
        /// </summary>
        public override readonly string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(nameof(SourceLocationKey));
            builder.Append(" { ");
            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }
        private readonly bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("FileIndex = ");
            builder.Append(this.FileIndex.ToString());
            builder.Append(", LineNumber = ");
            builder.Append(this.LineNumber.ToString());
            return true;
        }
        public static bool operator !=(SourceLocationKey left, SourceLocationKey right) => !(left == right);
        public static bool operator ==(SourceLocationKey left, SourceLocationKey right) => left.Equals(right);
        /// <summary>
        /// Consistent with Equals: keys with equal fields give equal field hashes and so the same
        /// result.
        /// </summary>
        public override readonly int GetHashCode() => -1521134295 * EqualityComparer<int>.Default.GetHashCode(fileIndex) + EqualityComparer<int>.Default.GetHashCode(lineNumber);
        public override readonly bool Equals(object obj) => obj is SourceLocationKey && Equals((SourceLocationKey)obj);
        public readonly bool Equals(SourceLocationKey other) => EqualityComparer<int>.Default.Equals(fileIndex, other.fileIndex) && EqualityComparer<int>.Default.Equals(lineNumber, other.lineNumber);
        readonly public void Deconstruct(out int fileIndex, out int lineNumber)
        {
            fileIndex = FileIndex;
            lineNumber = LineNumber;
        }
    }
    /// <summary>
    /// Read-only view of a loaded recording. Entries stay in stream order, which is ascending
    /// address order as written by Save.
    /// </summary>
    public class RecordingSnapshot
    {
        readonly ulong[] _addresses;
        readonly InstructionEntry[] entries;
        readonly Dictionary<ulong, int> addressToIndex;
        readonly Dictionary<SourceLocationKey, ulong> _locationToAddress;

        readonly string[] fileNames, functionNames, instrText;
        /// <summary>
        /// Starts at 4 and is raised to 8 in the constructor, so it reports 8 exactly when some
        /// address does not fit in 32 bits.
        /// </summary>
        public readonly int AddressSize = 4;
        public RecordingSnapshot(ulong[] addresses, InstructionEntry[] loadedEntries, string[] loadedFileNames, string[] loadedFunctionNames, string[] loadedInstructionText)
        {
            _addresses = addresses; entries = loadedEntries; fileNames = loadedFileNames; functionNames = loadedFunctionNames; instrText = loadedInstructionText;
            addressToIndex = new Dictionary<ulong, int>(addresses.Length);
            _locationToAddress = new Dictionary<SourceLocationKey, ulong>();
            for (var i = 0; i < addresses.Length; i++)
            {
                if (addresses[i] > UInt32.MaxValue)
                    AddressSize = 8;
                // If an address were repeated, this would keep its later position.
                addressToIndex[addresses[i]] = i;

                var item = loadedEntries[i];
                if (item.SourceFileIndex >= 0 && item.LineNumber > 0)
                {
                    var key = new SourceLocationKey(item.SourceFileIndex, item.LineNumber);
                    if (!_locationToAddress.ContainsKey(key))
                        _locationToAddress[key] = addresses[i];
                }
            }
        }
        /// <summary>
        /// Takes a one-based index; 0 or out of range gives null, e.g. index 1 returns names[0].
        /// </summary>
        string GetString(string[] names, int oneBasedIndex) => (oneBasedIndex > 0 && oneBasedIndex <= names.Length) ? names[oneBasedIndex - 1] : null;
        public bool TryGetIndex(ulong address, out int index) => addressToIndex.TryGetValue(address, out index);
        /// <summary>
        /// Returns false with both names null for an out-of-range position; in range, a name is
        /// null when its one-based index is 0 or past the end of its table.
        /// </summary>
        public bool TryGetNames(int ind, out string fileName, out string functionName)
        {
            if (ind < 0 || ind >= entries.Length)
            {
                fileName = null; functionName = null;
                return false;
            }
            var rec = entries[ind];
            fileName = GetString(fileNames, rec.FileNameIndex);
            functionName = GetString(functionNames, rec.FunctionNameIndex);
            return true;
        }

        public bool TryGetInstruction(ulong address, out BreakpointInfo instr, out int fileIndex, out int line)
        {
            if (!addressToIndex.TryGetValue(address, out var ind))
            {
                instr = default(BreakpointInfo);
                fileIndex = -1;
                line = 0;
                return false;
            }
            var rec = entries[ind];
            int ti = rec.TextIndex;
            fileIndex = rec.SourceFileIndex;
            line = rec.LineNumber;
            // The text index is used directly, not minus one, because the written text table keeps
            // slot 0 unused to match GetTextIndex's 1-based values; index 0 or out of range gives
            // null text.
            instr = new BreakpointInfo
            {
                text = (ti > 0 && ti < instrText.Length) ? instrText[ti] : null,
                address = rec.Address,
                length = (int)rec.InstructionLength
            };
            return true;
        }
        /// <summary>
        /// Returns the lowest recorded address for that file and line, as built in the constructor.
        /// </summary>
        public bool TryGetAddress(int fileIndex, int lineNumber, out ulong address) => _locationToAddress.TryGetValue(new SourceLocationKey(fileIndex, lineNumber), out address);
        public ulong[] Addresses => _addresses;
    }

    /// <summary>
    /// Binary layout: version, scan flags, entry count, each entry as an address delta followed by
    /// its fields, then file names, function names, and the instruction text table.
    /// </summary>
    private static class RecordingSerializer
    {
        /// <summary>
        /// The format version is written first; ReadSnapshot rejects any other value.
        /// </summary>
        const int DisassemblyRecorderV4 = 1;

        public static void WriteSnapshot(Stream file, Dictionary<ulong, InstructionEntry> recs, Dictionary<string, int> fileNameIndices, Dictionary<string, int> functionNameIndices, Dictionary<string, int> instructionTextIndices)
        {
            using (var writer = new DebugInfoWriter(file, false))
            {
                writer.Write(DisassemblyRecorderV4);
                writer.Write((int)ScanOptions.Full);

                // Sorting keeps every delta non-negative. Example: addresses 0x1000, 0x1008 and
                // 0x1010 are written as 0x1000, 8, 8.
                var addresses = recs.Keys.OrderBy(x => x).ToList();
                writer.Write(addresses.Count);
                // Sized one larger than the dictionary because stored text indices start at 1;
                // slot 0 is left null.
                var instructionText = new string[instructionTextIndices.Count + 1];
                foreach (var pair in instructionTextIndices) instructionText[pair.Value] = pair.Key;

                ulong last = 0;
                foreach (var address in addresses)
                {
                    var delta = address - last;
                    last = address;
                    writer.WriteVariableSizeLong((long)delta);
                    recs[address].Write(writer);
                }
                // Each name goes to its stored zero-based position, matching GetString's index - 1
                // on load.
                WriteStringList(writer, fileNameIndices);
                WriteStringList(writer, functionNameIndices);

                writer.Write(instructionText.Length);
                foreach (var text in instructionText)
                    writer.WriteByteLengthPrefixString(text);
            }
        }

        public static RecordingSnapshot ReadSnapshot(ref TraceStream stream)
        {
            int version = stream.ReadInt32();
            // Any other version throws InvalidDataException before anything else is read.
            if (version != DisassemblyRecorderV4)
                throw new InvalidDataException($"Unsupported MemoryAndDisassemblyRecorder format version: {version}");
            var flags = (ScanOptions)stream.ReadInt32();
            // Without the Full flag the method returns null, so callers of Load must handle a null
            // snapshot.
            if (!flags.HasFlag(ScanOptions.Full))
                return null;

            var count = stream.ReadInt32();
            ulong[] addresses = new ulong[count]; InstructionEntry[] recs = new InstructionEntry[count];

            ulong last = 0;
            for (int i = 0; i < count; i++)
            {
                ulong delta = (ulong)stream.ReadVariableSizeLong();
                // The running sum undoes the write-side deltas: 0x1000, 8, 8 becomes 0x1000,
                // 0x1008, 0x1010.
                last += delta;
                addresses[i] = last;
                recs[i] = InstructionEntry.Read(ref stream);
            }
            var fileNames = ReadStringList(ref stream);
            var functionNames = ReadStringList(ref stream);
            int instrTextCount = stream.ReadInt32();
            var instrText = new string[instrTextCount];
            // The text table is read at full length, including slot 0, so the indices from
            // GetTextIndex index it directly.
            for (int i = 0; i < instrTextCount; i++)
                instrText[i] = stream.ReadByteLengthPrefixString(null);

            return new RecordingSnapshot(addresses, recs, fileNames, functionNames, instrText);
        }
        /// <summary>
        /// Requires the stored values to be exactly 0 to Count - 1, as GetOrAddIndex assigns them.
        /// </summary>
        static void WriteStringList(DebugInfoWriter writer, Dictionary<string, int> dict)
        {
            var arr = new string[dict.Count];
            foreach (var pair in dict) arr[pair.Value] = pair.Key;
            writer.Write(arr.Length);
            foreach (var s in arr) writer.WriteByteLengthPrefixString(s);
        }

        static string[] ReadStringList(ref TraceStream stream)
        {
            int n = stream.ReadInt32();
            var arr = new string[n];
            for (int i = 0; i < n; i++)
                arr[i] = stream.ReadByteLengthPrefixString(null);
            return arr;
        }
    }
}
