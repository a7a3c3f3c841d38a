/*
 * Opens a saved trace file and wires it into the workspace so it can be browsed after recording.
 * The constructor loads the file, builds a viewing session, publishes the stored process sources
 * and registers a document loader for the "tracefile" scheme, then reads an optional expression
 * index. A lazily built locator answers address and source-line queries from the file's address
 * index. Dispose undoes the wiring, writes back changed annotation sets, saves the header and
 * releases the file last. TracepointSchemaFactory picks how each stored tracepoint schema is read
 * from its leading format byte.
 */
using Dravidor.Core.Tools;
using Dravidor.IDE.Interfaces.DocumentSystem;
using DravidorDevTools.Debugging;
using DravidorDevTools.Debugging.Tracing;
using DravidorDevTools.Debugging.Tracing.Annotations;
using DravidorDevTools.Documents;
using DravidorDevTools.FileFormats.TraceFiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal class TraceFileSession : IDisposable
{
	private SavedTraceFile traceFile;

	private RecordedViewingSession viewingSession;

	private readonly MainWorkspace mainWorkspace;

	private IDisposable documentProviderRegistration;

	/// <summary>
	/// Created on first access by either SourceLocations or AddressMapper, so both properties hand
	/// out the same instance.
	/// </summary>
	private TraceFileSession.TraceFileLocator locator;
	private readonly TraceFileSession.ProcessSourceSet sourceSet;
	/// <summary>
	/// Stays null when the file has no expression index, the index is empty, or reading it throws.
	/// </summary>
	private readonly TraceReaderFactory annotations;
	private bool isDisposed;

	public TraceModel.Tracepoint2 TraceEvents => traceFile;

	public IDebugSessionHandle SourceLocations => locator ?? (locator = new TraceFileSession.TraceFileLocator(traceFile));

	public IDebugAddressResolver AddressMapper => locator ?? (locator = new TraceFileSession.TraceFileLocator(traceFile));

	/// <summary>
	/// Yields null if the file, its header or the annotation set list is null, or the list is
	/// empty.
	/// </summary>
	public RecordedEventAnnotationCollection LastAnnotationSet => traceFile?.FileHeader?.AdvancedEventAnnotationSets?.LastOrDefault();

	public ISimplifiedTraceViewingSession ViewingSession => viewingSession;

	public TraceReaderFactory Annotations => annotations;

	public bool IsDisposed
	{
		get
		{
			return isDisposed;
		}
		private set
		{
			isDisposed = value;
		}
	}

	/// <summary>
	/// The trace file is opened first because the viewing session, source set and document provider
	/// all read from it. The loader registration is kept so Dispose can remove it.
	/// </summary>
	public TraceFileSession(MainWorkspace host, string path)
	{
		mainWorkspace = host;
		traceFile = new SavedTraceFile(path, null, new TracepointSchemaFactory());
		viewingSession = new RecordedViewingSession(traceFile, mainWorkspace.ProductVersion);
		sourceSet = new TraceFileSession.ProcessSourceSet(traceFile);
		host.workspace.StateTracker.SetTracepointSource(sourceSet);
		documentProviderRegistration = mainWorkspace.Projects.Loaders.RegisterLoader("tracefile", new TraceFileSession.TraceDocumentProvider(traceFile));
        // The using block closes the index stream even when ReadExpressionIndex throws; that
        // exception is swallowed and annotations is left null.
        using (Stream stream = traceFile.OpenExpressionIndex())
		{
			try
			{
				if (stream != null && stream.Length > 0)
				{
					annotations = ExpressionIndexReader.ReadExpressionIndex(stream);
				}
			}
			catch
			{
			}
		}
	}


	public void Dispose()
	{
		// The tracepoint source is detached before the file is saved and disposed, so the
		// workspace stops reading from it first.
		mainWorkspace.workspace.StateTracker.SetTracepointSource(null);
		try
		{
			AnnotationCollection collection = mainWorkspace.debugger.SessionController.Annotations;
			if (collection != null && collection.IsModified())
			{
				try
				{
					// Annotation sets that changed during the session are written back into the
					// trace before SaveHeader runs. A failure here is swallowed so the remaining cleanup
					// still happens.
					collection.WriteTo(ref traceFile.EditHeader().AdvancedEventAnnotationSets, true);
				}
				catch
				{
				}
			}
			// The header is saved whether or not any annotations changed; a save failure is
			// swallowed so the disposals below still run.
			traceFile.SaveHeader();
		}
		catch
		{
		}
		// The loader registration is released before the trace file, so "tracefile" documents stop
		// being served before their backing file goes away. IsDisposed is set only after all three
		// disposals.
		DisposeHelper.Dispose(ref documentProviderRegistration);
		DisposeHelper.Dispose(ref viewingSession);
		DisposeHelper.Dispose(ref traceFile);
		IsDisposed = true;
	}

	internal ITraceEvent GetEvent(int index)
	{
		return TraceModel.GetEvent(traceFile, index);
	}

	internal Stream OpenStream()
	{
		return traceFile.OpenLiveWatchValues();
	}

	/// <summary>
	/// fileNumber is one-based: 0 or less gives the default path, and fileNumber 3 reads stored
	/// document 2. A document whose contents are embedded, in a trace that is not recording, gets a
	/// "tracefile" path so TraceDocumentProvider serves it; otherwise its stored path is returned
	/// unchanged.
	/// </summary>
	public static DocumentPath GetDocumentPath(TraceModel.Tracepoint2 trace, int fileNumber)
	{
		DocumentPath result = default(DocumentPath);
		if (fileNumber > 0)
		{
			StoredDocument entry = trace.GetStoredDocument(fileNumber - 1);
			if (entry != null)
			{
				if (entry.Contents != null && !trace.IsRecording())
				{
					result = new DocumentPath(entry.Path.FullPath, "tracefile");
				}
				else
				{
					result = entry.Path;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Maps between addresses and source lines using a snapshot loaded from the file's address
	/// index. Without that index the snapshot is null and every lookup except absolute addresses
	/// returns an empty result.
	/// </summary>
	private class TraceFileLocator : IDebugSessionHandle, DebuggerEvaluator, IDebugAddressResolver
	{
		private readonly TraceModel.Tracepoint2 traceFile;
		private readonly RecordingIndex.RecordingSnapshot snapshot;

		private Dictionary<DocumentPath, int> fileIndices;

		public bool SupportsAddressRanges => false;

        public int? GetPointerSize() => snapshot?.AddressSize;

		/// <summary>
		/// The whole address index is read into memory before parsing; any failure leaves snapshot
		/// null.
		/// </summary>
		public TraceFileLocator(SavedTraceFile file)
		{
			traceFile = file;
			try
			{
				using (Stream stream = file.OpenAddressIndex())
				{
					if (stream != null)
					{
						byte[] array = new byte[stream.Length];
						stream.Read(array, 0, array.Length);
						TraceStream traceStream = new TraceStream(array);
						snapshot = RecordingIndex.Load(ref traceStream);
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Keys are built with the "tracefile" scheme, so only paths in that form are found; any
		/// other path gives -1.
		/// </summary>
		private int GetFileIndex(DocumentPath path)
		{
			if (fileIndices == null)
			{
				fileIndices = new Dictionary<DocumentPath, int>();
				// The entry table has no count here, so the loop scans until GetStoredDocument returns null. The
				// map is built once, on first use.
				for (int i = 0; ; i++)
				{
					StoredDocument entry = traceFile.GetStoredDocument(i);
					if (entry == null)
					{
						break;
					}
					fileIndices[new DocumentPath(entry.Path.FullPath, "tracefile")] = i;
				}
			}
			if (fileIndices.TryGetValue(path, out var value))
			{
				return value;
			}
			return -1;
		}

		/// <summary>
		/// Absolute addresses pass straight through. Source-line forms convert the zero-based
		/// stored document index to the snapshot's one-based file number (document 0 is file 1),
		/// matching the minus one in GetDocumentPath. An AtAddress resolved to a disassembly block
		/// is looked up by the block's source location, any other resolved target by its own
		/// address.
		/// </summary>
		private ulong? EvaluateAddress(AddressExpression expression)
		{
			AddressExpression.AbsoluteAddress absolute = expression as AddressExpression.AbsoluteAddress;
			if (absolute != null)
			{
				return absolute.Address;
			}
			AddressExpression.AtSourceLine sourceLine = expression as AddressExpression.AtSourceLine;
			if (sourceLine != null && snapshot != null)
			{
				int fileIndex = GetFileIndex(sourceLine.File);
				if (fileIndex >= 0 && snapshot.TryGetAddress(fileIndex + 1, sourceLine.ZeroBasedLine, out var lineAddress))
				{
					return lineAddress;
				}
			}
			AddressExpression.AtAddress blockExpression = expression as AddressExpression.AtAddress;
			if (blockExpression != null && snapshot != null)
			{
				if (blockExpression.Resolved is DisassemblyBlock block)
				{
					int blockFileIndex = GetFileIndex(block.Location.File);
					if (blockFileIndex >= 0 && snapshot.TryGetAddress(blockFileIndex + 1, block.Location.ZeroBasedLine, out var blockAddress))
					{
						return blockAddress;
					}
				}
				else
				{
					ulong? address = blockExpression.Resolved?.Address;
					if (address.HasValue)
					{
						ulong valueOrDefault = address.GetValueOrDefault();
						return valueOrDefault;
					}
				}
			}
			return null;
		}

		public IDeferredResult<DisassemblyLine> GetNearbyLocations(DisassemblyRange range)
		{
			ulong? address = EvaluateAddress(range.Start);
			if (!address.HasValue || snapshot == null)
			{
				return new CompletedResult<DisassemblyLine>(null);
			}
			ulong key = address.Value;
			// When the address is not itself in the table, the binary search's complement gives
			// the first larger entry. With addresses 0x10, 0x20, 0x30 and key 0x18, BinarySearch
			// returns ~1, so index is 1 (0x20); Before then starts at 0 and After at 2. A key
			// above every entry gives an index equal to the table length, so Current and After
			// collect nothing.
			if (!snapshot.TryGetIndex(key, out var index))
			{
				index = Array.BinarySearch(snapshot.Addresses, key);
				if (index < 0)
				{
					index = ~index;
				}
			}
			int i;
			int step = 1;
			switch (range.Side)
			{
			case AddressSide.Before:
				i = index - 1;
				step = -1;
				break;
			case AddressSide.After:
				i = index + 1;
				break;
			case AddressSide.Current:
			default:
				i = index;
				break;
			}
			List<SourceRange2> list = new List<SourceRange2>();
			// Collects at most range.Count entries and stops at either end of the address table, so
			// near the edges fewer entries than asked may come back.
			for (; list.Count < range.Count && i >= 0 && i < snapshot.Addresses.Length; i += step)
			{
				ulong entryAddress = snapshot.Addresses[i];
				snapshot.TryGetNames(i, out var first, out var second);
				list.Add(new SourceRange2(first, second, new KnownAddressInfo(entryAddress)));
			}
			// Entries gathered backwards are reversed so the returned line lists addresses in
			// ascending order.
			if (step == -1)
			{
				list.Reverse();
			}
			return new CompletedResult<DisassemblyLine>(new DisassemblyLine(list.ToArray()));
		}

		/// <summary>
		/// The result array lines up with ranges by position; ranges with no address, or whose
		/// address has no instruction in the snapshot, leave a null entry.
		/// </summary>
		public IDeferredResult<BreakpointInfo[]> ResolveLocations(SourceRange2[] ranges, LineNumberOptions options)
		{
			if (ranges == null || snapshot == null)
			{
				return new CompletedResult<BreakpointInfo[]>(null);
			}
			BreakpointInfo[] array = new BreakpointInfo[ranges.Length];
			for (int i = 0; i < ranges.Length; i++)
			{
				ulong? address = ranges[i].GetAddress();
				if (address.HasValue && snapshot.TryGetInstruction(address.GetValueOrDefault(), out var info, out var fileNumber, out var line))
				{
					info.sourceLocation = new DebuggerSourceLocation(TraceFileSession.GetDocumentPath(traceFile, fileNumber), line);
					array[i] = info;
				}
			}
			return new CompletedResult<BreakpointInfo[]>(array);
		}

		public IDeferredResult<AddressInfo> ResolveAddress(AddressExpression expression, bool exact = false)
		{
			ulong? address = EvaluateAddress(expression);
			if (address.HasValue)
			{
				return new CompletedResult<AddressInfo>(new KnownAddressInfo(address.Value));
			}
			return new CompletedResult<AddressInfo>(null);
		}

		/// <summary>
		/// Goes through the same source-line path as AtSourceLine expressions, so the location's
		/// file must use the "tracefile" scheme to resolve.
		/// </summary>
		public ulong? ResolveAddress(DebuggerSourceLocation location)
		{
			return EvaluateAddress(new AddressExpression.AtSourceLine(location.File, location.ZeroBasedLine));
		}
	}

	/// <summary>
	/// Exposes the process sources stored in the trace, with entries whose GetSource returns null
	/// dropped. Nothing in this class raises Invalidated, and SetEnabled has no effect.
	/// </summary>
	private class ProcessSourceSet : IProcessSourceSet
	{
		private readonly IProcessSource[] sources;

		public IProcessSource[] Sources => sources;

		public BackgroundTasks Metadata => null;

		public event Action Invalidated;

		public ProcessSourceSet(SavedTraceFile file)
		{
			sources = file.GetStoredSources().Select((source) => source.GetSource()).WhereNotNullArray();
		}

		public IDocumentTextSource GetDocumentSource(DocumentPath path)
		{
			return null;
		}

		public void SetEnabled(bool enabled)
		{
		}
	}

	/// <summary>
	/// A read-only file system over the documents embedded in the trace, keyed by full path.
	/// Delete, move and folder queries throw NotSupportedException.
	/// </summary>
	private class TraceDocumentProvider : FileSystemBase, IFileSystemService, IDisposable
	{
		private SavedTraceFile traceFile;

		private readonly Dictionary<string, StoredDocument> files = new Dictionary<string, StoredDocument>();

		public TraceDocumentProvider(SavedTraceFile file)
		{
			traceFile = file;
			// Uses GetDocumentCount as the bound and skips null entries; a later entry with the
			// same full path replaces an earlier one.
			for (int i = 0; i < traceFile.GetDocumentCount(); i++)
			{
				StoredDocument entry = traceFile.GetStoredDocument(i);
				if (entry != null)
				{
					files[entry.Path.FullPath] = entry;
				}
			}
		}

		public void DeleteFile(string path, LayoutMode mode = LayoutMode.Default)
		{
			throw new NotSupportedException();
		}

		public void Dispose()
		{
		}

		public bool Exists2(string path)
		{
			return files.ContainsKey(path);
		}

		public string ReadText(string path)
		{
			return path;
		}

		/// <summary>
		/// Returns null for a path whose full path was not collected in the constructor.
		/// </summary>
		public IFileHandle OpenFile(DocumentPath path)
		{
			StoredDocument value;
			if (files.TryGetValue(path.FullPath, out value))
			{
				return new TraceDocument(path, value);
			}
			return null;
		}

		public void MoveFile(string source, string destination)
		{
			throw new NotSupportedException();
		}

		public IItemsProvider2 GetFolder(DocumentPath path)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Exists is false when the stored entry has no contents, and Open then throws
		/// FileNotFoundException.
		/// </summary>
		private class TraceDocument : IFileHandle, IDisposable, IHashableFile
		{
			private readonly DocumentPath path;
			private readonly StoredDocument entry;
			public DocumentPath Path => path;

			public TraceDocument(DocumentPath path, StoredDocument entry)
			{
				this.path = path;
				this.entry = entry;
			}

			public bool Exists => entry.Contents != null;

			public bool IsReadOnly => true;

			public DateTime LastWriteTime => DateTime.MinValue;

			public Enum Kind => DocumentStateEnum.Packaged;

			/// <summary>
			/// Returns null when the stored entry carries no hash.
			/// </summary>
			public byte[] ComputeHash()
			{
				return entry.Hash?.GetBytes();
			}

			public Stream Open(FileAccessMode mode)
			{
				// Any FileAccessMode other than 0 throws NotSupportedException.
				if (mode != 0)
				{
					throw new NotSupportedException();
				}
				if (entry.Contents == null)
				{
					throw new System.IO.FileNotFoundException();
				}
				// The stream is created with writable set to false, so it cannot alter the stored
				// bytes.
				return new MemoryStream(entry.Contents, false);
			}

			public void UseNewPath(string newPath)
			{
				throw new NotSupportedException();
			}

			public void Dispose()
			{
			}
		}
	}
}
/// <summary>
/// CreateDecoder returns null for every chunk. ReadSchema consumes one format byte: an empty chunk
/// or byte 0 yields null, byte 1 passes the rest of the chunk to PathHelper.ReadSchema, byte 2
/// yields a new DebugEventHandler, and any other value throws with that byte in the message.
/// </summary>
public class TracepointSchemaFactory : ITraceSchemaFactory
{
	public ITracepointDecoder CreateDecoder(ref MemoryChunk chunk, TraceSchemaReading.ReaderContext context)
	{
		return null;
	}

	public StoredTracepointSchema ReadSchema(ref MemoryChunk chunk, TraceSchemaReading.ReaderContext context)
	{
		if (chunk.GetLength() < 1)
		{
			return null;
		}
		byte b = chunk.ReadByte();
		if (b == 0)
		{
			return null;
		}
		if (b == 1)
		{
			return PathHelper.ReadSchema(ref chunk, context);
		}
		if (b != 2)
		{
			throw new Exception("Unsupported tracepoint schema format: " + b);
		}
		return new DebugEventHandler();
	}
}
