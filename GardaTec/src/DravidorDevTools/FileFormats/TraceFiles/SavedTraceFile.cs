// The reader of saved debug sessions (.dbgsession files, see TraceFileFormat): their events,
// tracepoints, stored sources, annotation sets and the streams stored beside the events (the
// expression index, the address index, the live watch values).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;

namespace DravidorDevTools.FileFormats.TraceFiles
{
	/// <summary>A saved debug session opened for replay: the file is read whole when it is opened.</summary>
	public class SavedTraceFile : RecordedTraceEvents
	{
		readonly ITraceSchemaFactory _SchemaFactory;
		readonly Dictionary<string, byte[]> _Parts;
		bool _HeaderChanged;

		/// <param name="schemaFactory">Decides how each tracepoint schema stored in the file is read.</param>
		/// <exception cref="InvalidDataException">The file is not a recorded session, or it is damaged.</exception>
		public SavedTraceFile(string path, ISourceDocumentProvider sourceProvider, ITraceSchemaFactory schemaFactory)
			: base(path, sourceProvider, new TraceOpenOptions(true), 0, null, null, null, null)
		{
			_SchemaFactory = schemaFactory;
			try
			{
				_Parts = TraceFileFormat.ReadParts(path);
				var tracepoints = new List<StoredTracepoint>();
				using (var reader = Part(TraceFileFormat.Tracepoints))
				{
					var groups = new TracepointGroup[reader.ReadInt32()];
					for (int i = 0; i < groups.Length; i++)
						groups[i] = CreateTracepointGroup(new PersistentTracepointLocation(reader.ReadText(), reader.ReadText(), reader.ReadText()), reader.ReadText(), (TracepointTypeIcon)reader.ReadInt32(), null);
					for (int count = reader.ReadInt32(); count > 0; count--)
					{
						var group = groups[reader.ReadInt32()];
						var position = new TracepointPosition(reader.ReadText(), reader.ReadInt32());
						string name = reader.ReadText();
						var chunk = new MemoryChunk(reader.ReadBytes(), 0, -1);
						tracepoints.Add(group.CreateTracepoint(position, name, _SchemaFactory.ReadSchema(ref chunk, new TraceSchemaReading.ReaderContext()), null));
					}
				}
				using (var reader = Part(TraceFileFormat.Events))
				{
					for (int count = reader.ReadInt32(); count > 0; count--)
					{
						var tracepoint = tracepoints[reader.ReadInt32()];
						var info = new TraceEventInfo((TraceEventIcon)reader.ReadInt32(), reader.ReadText(), reader.ReadUInt64(), (TraceEventFlags)reader.ReadInt32()) { Depth = reader.ReadInt32() };
						Append(tracepoint, new[] { new TraceStream(reader.ReadBytes()) }, info);
					}
				}
				using (var reader = Part(TraceFileFormat.Documents))
				{
					for (int count = reader.ReadInt32(); count > 0; count--)
					{
						var document = new DocumentPath(reader.ReadText());
						byte[] contents = reader.ReadBytes();
						FindStoredDocument(document, contents == null ? null : Encoding.UTF8.GetString(contents));
					}
				}
				if (_Parts.ContainsKey(TraceFileFormat.Annotations))
					using (var reader = Part(TraceFileFormat.Annotations))
						FileHeader.AdvancedEventAnnotationSets = TraceFileFormat.ReadAnnotationSets(reader);
			}
			catch (Exception ex) when (!(ex is IOException) || ex is EndOfStreamException)
			{
				throw new InvalidDataException(Path.GetFileName(path) + " is damaged or is not a recorded debug session: " + ex.Message, ex);
			}
		}

		BinaryReader Part(string name) => new BinaryReader(new MemoryStream(_Parts[name], false), Encoding.UTF8);

		Stream OpenPart(string name) => _Parts.TryGetValue(name, out var data) ? new MemoryStream(data, false) : null;

		/// <summary>The file's header: what is stored with the session besides its events.</summary>
		public Header FileHeader { get; } = new Header();

		/// <summary>The header, to be changed before SaveHeader writes it back.</summary>
		public Header EditHeader()
		{
			_HeaderChanged = true;
			return FileHeader;
		}

		/// <summary>Writes the header's annotation sets back into the file, when they were taken to be changed (EditHeader).</summary>
		public void SaveHeader()
		{
			if (_HeaderChanged && FileHeader.AdvancedEventAnnotationSets != null)
				TraceFileFormat.ReplacePart(TraceFilePath, TraceFileFormat.Annotations, w => TraceFileFormat.WriteAnnotationSets(w, FileHeader.AdvancedEventAnnotationSets));
		}

		/// <summary>The expression index stored with the events, or null.</summary>
		public Stream OpenExpressionIndex() => OpenPart(".expindex");
		/// <summary>The address index (addresses of the source lines), or null.</summary>
		public Stream OpenAddressIndex() => OpenPart(".binary");
		/// <summary>The recorded live watch values, or null.</summary>
		public Stream OpenLiveWatchValues() => OpenPart("vars");

		/// <summary>The source documents stored with their contents, as sources of the debugged process.</summary>
		public StoredSource[] GetStoredSources() => Enumerable.Range(0, GetDocumentCount()).Select(GetDocument).Where(d => d.Contents != null).Select(d => new StoredSource(d)).ToArray();

		/// <summary>The number of source documents stored with the session.</summary>
		public int GetDocumentCount()
		{
			int count = 0;
			while (GetDocument(count) != null)
				count++;
			return count;
		}

		/// <summary>The stored source document with the index, or null past the last one.</summary>
		public StoredDocument GetStoredDocument(int index) => GetDocument(index);

		/// <summary>The source file stored under the index, or null.</summary>
		public SavedFileRecord GetStoredFileSummary(int index) => GetDocument(index) is StoredDocument document ? new SavedFileRecord(document.Path) : null;

		/// <summary>The user header of the file (see RecordedFileWriter), or null.</summary>
		public byte[] GetMutableAreaContents() => _Parts.GetValueOrDefault(TraceFileFormat.UserHeader);

		/// <summary>The names of the graphs stored with the session: the recorder stores none.</summary>
		public string[] GetStoredGraphNames() => Array.Empty<string>();

		public class Header
		{
			/// <summary>The annotation sets of the sessions that annotated the trace; the last one is shown.</summary>
			public RecordedEventAnnotationCollection[] AdvancedEventAnnotationSets;
		}

		/// <summary>A source of the debugged process, as the session stored it.</summary>
		public class StoredSource
		{
			readonly IProcessSource _Source;

			public StoredSource(IProcessSource source) => _Source = source;

			/// <summary>The source, or null when it cannot be used.</summary>
			public IProcessSource GetSource() => _Source;
		}
	}

	/// <summary>Reads the schemas of the tracepoints stored in a trace, and makes their decoders.</summary>
	public interface ITraceSchemaFactory
	{
		ITracepointDecoder CreateDecoder(ref MemoryChunk chunk, TraceSchemaReading.ReaderContext context);
		StoredTracepointSchema ReadSchema(ref MemoryChunk chunk, TraceSchemaReading.ReaderContext context);
	}

	/// <summary>Decodes the events of a stored tracepoint.</summary>
	public interface ITracepointDecoder
	{
	}

	/// <summary>The schema of a stored tracepoint's events.</summary>
	public class StoredTracepointSchema
	{
	}

	public static class TraceSchemaReading
	{
		/// <summary>What a schema reader knows about the trace it reads from.</summary>
		public class ReaderContext
		{
		}
	}

	/// <summary>
	/// The sources of the debugged process, as the workspace's source views browse them: the
	/// workspace's tracepoint source (WorkspaceStateTracker.SetTracepointSource) while a trace is open, its
	/// indexing task being the reading of the sources' metadata.
	/// </summary>
	public interface IProcessSourceSet : ITracepointSource
	{
		IProcessSource[] Sources { get; }
		BackgroundTasks Metadata { get; }
		event Action Invalidated;
		IDocumentTextSource GetDocumentSource(DocumentPath path);
		void SetEnabled(bool enabled);

		BackgroundTasks ITracepointSource.GetIndexingTask() => Metadata;

		/// <summary>The coded tracepoints of the stored sources: none, as no language driver in the tree finds coded tracepoints (ITracepointBackend).</summary>
		System.Collections.Generic.IEnumerable<CodedTracepoint> ITracepointSource.BuildTracepointCache() => Array.Empty<CodedTracepoint>();

		/// <summary>The sources come from the trace, not from the disk: nothing is discarded.</summary>
		void ITracepointSource.DiscardResultsForDiskContent(bool rescan)
		{
		}

		event Action ITracepointSource.BackgroundIndexingCompleted
		{
			add => Invalidated += value;
			remove => Invalidated -= value;
		}
	}

	/// <summary>A source of the debugged process (e.g. one of its images).</summary>
	public interface IProcessSource
	{
	}

	/// <summary>Where the text of a document of the debugged process comes from.</summary>
	public interface IDocumentTextSource
	{
	}

	public static class ExpressionIndexReader
	{
		/// <summary>Reads the expression index stored with a trace.</summary>
		public static TraceReaderFactory ReadExpressionIndex(Stream stream) => ExpressionRegistry.ReadFrom(stream);
	}
}

namespace Dravidor.IDE.Framework.Debugging.Recording
{
	public static class RecordedFileWriter
	{
		/// <summary>The user header of a saved session file (bit 0 of its first byte: protected from cleanup), or null.</summary>
		public static byte[] ReadMutableFileData(string path) => DravidorDevTools.FileFormats.TraceFiles.TraceFileFormat.ReadPart(path, DravidorDevTools.FileFormats.TraceFiles.TraceFileFormat.UserHeader);

		/// <summary>Replaces the user header of a saved session file.</summary>
		public static void UpdateMutableFileData(string path, byte[] header)
		{
			DravidorDevTools.FileFormats.TraceFiles.TraceFileFormat.ReplacePart(path, DravidorDevTools.FileFormats.TraceFiles.TraceFileFormat.UserHeader, w => w.Write(header));
		}
	}
}

/// <summary>
/// The recording of the live watches' values during a session, saved into the session's trace
/// (the "vars" stream). It keeps no values: live watches read a probe's live memory
/// (ExpressionValueItem.GetLiveMemorySource), which nothing in the tree gives.
/// </summary>
public class SessionWriter : IDisposable
{
	bool _Enabled = true;

	/// <param name="recordedValues">The values stored with a replayed session, or null.</param>
	public SessionWriter(UiDispatcher dispatcher, PreferenceStore<DebuggerGraphPreferences> graphPreferences, PreferenceStore<LiveWatchPreferences> liveWatchPreferences, Stream recordedValues)
	{
	}

	/// <summary>Whether there are recorded values to save.</summary>
	public bool HasRecordedValues() => false;

	/// <summary>Turns the recording on or off.</summary>
	public void SetEnabled(bool enable) => _Enabled = enable;

	public bool IsEnabled => _Enabled;

	/// <summary>The recorded value of the expression, or null.</summary>
	public DebugValue GetRecordedValue(WatchExpressionRequest expression) => null;

	/// <summary>Writes the recorded values into the session's trace.</summary>
	public void WriteValues(Stream stream)
	{
	}

	public void Dispose()
	{
	}
}

/// <summary>Takes the tracepoint hits that the debug engine reports.</summary>
public interface ITracepointSink
{
	void OnTracepointsReceived(GigatracepointHit[] receivedTracepoints, IAddressResolver options);
}
