// The recorder of a debug session: RecordedTraceEvents keeps the tracepoint groups, the recorded
// events and the stored source documents in memory while the session runs, and saves them into
// the session's file when it is disposed (TraceFileFormat describes the file; SavedTraceFile reads it).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;

namespace DravidorDevTools.FileFormats.TraceFiles
{
	public enum TracepointTypeIcon
	{
		Default,
	}

	public enum CompressionAlgorithm
	{
		/// <summary>The trace file's usual compression of the stream.</summary>
		Default,
		/// <summary>Stored uncompressed.</summary>
		None,
		/// <summary>Always compressed, also where the default would store the stream as it is.</summary>
		Compressed,
	}

	public enum CompressionLevel
	{
		Default,
	}

	/// <summary>
	/// How a trace is opened; the default opens it for recording.
	/// </summary>
	public readonly struct TraceOpenOptions
	{
		public TraceOpenOptions(bool readOnly) => ReadOnly = readOnly;

		public bool ReadOnly { get; }
	}

	/// <summary>
	/// Identifies a tracepoint group across sessions: its kind, the scope it belongs to and its
	/// ID within the scope.
	/// </summary>
	public readonly record struct PersistentTracepointLocation(string Kind, string Scope, string ID);

	/// <summary>
	/// Where a tracepoint sits in the source: the file's full path and the zero-based line.
	/// </summary>
	public readonly record struct TracepointPosition(string FilePath, int LineIndex);

	/// <summary>
	/// An attribute of a tracepoint definition, as text.
	/// </summary>
	public interface ITracepointAttribute
	{
		string GetAttributeValue();
	}

	/// <summary>
	/// The source-level definition a recorded tracepoint belongs to.
	/// </summary>
	public interface ITracepointDefinition
	{
		/// <summary>Trailing tracepoints are shown after all others.</summary>
		bool IsTrailing() => false;
		/// <summary>The nesting level that the timeline filters by, or null.</summary>
		ITracepointAttribute GetNestingLevel() => null;
		/// <summary>The trace the tracepoint's events are in, or null.</summary>
		TraceModel.Tracepoint2 GetTrace() => null;
		/// <summary>Makes sure the definition's data is loaded before its events are read.</summary>
		void EnsureLoaded()
		{
		}
		/// <summary>The coded tracepoint in the source that defined this tracepoint, or null.</summary>
		CodedTracepoint GetCodedTracepoint() => this as CodedTracepoint;
		CodedTracepoint ToCodedTracepoint() => GetCodedTracepoint();
	}

	/// <summary>
	/// A tracepoint as a trace stores it: the schema that decodes its events and the definition it
	/// came from.
	/// </summary>
	public interface IStoredPhysicalTracepoint
	{
		object Schema { get; }
		ITracepointDefinition LogicalTracepoint { get; }
		/// <summary>Where the tracepoint is in the source; null when it is at no line (the debug events).</summary>
		DebuggerSourceLocation? SourceLocation { get; }
	}

	/// <summary>
	/// Takes recorded events; returns the number of the first event added.
	/// </summary>
	public interface ITraceEventSink
	{
		int AppendEvents(TraceStream[] data, TraceEventInfo info);
	}

	/// <summary>
	/// Writes extra streams into a trace file while it is saved.
	/// </summary>
	public interface ITraceFileAppender<TKind>
	{
		Stream CreateStream(string extension, TKind kind, CompressionAlgorithm algorithm, int blockSize, CompressionLevel level, object header, object options);
	}

	/// <summary>
	/// Decodes the data of the events of one kind of tracepoint.
	/// </summary>
	public abstract class TraceSchema : StoredTracepointSchema
	{
		public abstract SchemaReadResult ReadEvent(IStoredPhysicalTracepoint tracepoint, ref TraceStream stream, TraceReaderFactory eventData);
	}

	/// <summary>
	/// A decoded debug-stop event: the threads and frames (GetMethodInfo) and the reader of its recorded
	/// values (GetValueReader).
	/// </summary>
	public class SchemaReadResult
	{
		readonly DebugInfo.DebugMethodInfo _Info;
		readonly EventReader _Details;

		public SchemaReadResult(DebugInfo.DebugMethodInfo info, EventReader details)
		{
			_Info = info;
			_Details = details;
		}

		public DebugInfo.DebugMethodInfo GetMethodInfo() => _Info;
		public EventReader GetValueReader() => _Details;
	}

	/// <summary>
	/// A source document stored with a trace, so a replay shows the source as it was: its path,
	/// its contents (null when only the path is known) and their hash.
	/// </summary>
	public class StoredDocument : IProcessSource
	{
		public StoredDocument(int id, DocumentPath path, byte[] contents)
		{
			ID = id;
			Path = path;
			Contents = contents;
			Hash = contents == null ? null : new ContentHash(contents);
		}

		public int ID { get; }
		public DocumentPath Path { get; }
		public byte[] Contents { get; }
		public ContentHash Hash { get; }

		public class ContentHash
		{
			readonly byte[] _Hash;

			public ContentHash(byte[] contents) => _Hash = SHA256.HashData(contents);

			public byte[] GetBytes() => (byte[])_Hash.Clone();
		}
	}

	/// <summary>
	/// Chooses the events an iteration goes through.
	/// </summary>
	public abstract class TracedEventsFilter
	{
		public abstract bool Matches(ITraceEvent e);

		public class AllEvents : TracedEventsFilter
		{
			public override bool Matches(ITraceEvent e) => true;
		}
	}

	/// <summary>
	/// A trace whose events can be iterated.
	/// </summary>
	public interface EmbeddedTraceSession
	{
		string TraceFilePath { get; }
		TraceEventIterator IterateEvents(TracedEventsFilter filter, ITraceEvent start, ITraceEvent end);
	}

	/// <summary>
	/// Reads events one by one.
	/// </summary>
	public interface IEventReader
	{
		/// <summary>Moves to the next event in the direction given (Normal reads forward) and returns it; null at the end.</summary>
		ITraceEvent ReadNextEvent(ReadMode mode);
		/// <summary>The event the reader is at, or null.</summary>
		ITraceEvent GetCurrentEvent();
	}

	/// <summary>
	/// Goes through the events of a trace that match a filter, between an optional first and last
	/// event. Events appended to the trace later are read too.
	/// </summary>
	public class TraceEventIterator : IEventReader
	{
		readonly RecordedTraceEvents _Trace;
		readonly TracedEventsFilter _Filter;
		readonly int _First;
		readonly int _Last;
		int _Position;

		public TraceEventIterator(RecordedTraceEvents trace, TracedEventsFilter filter, ITraceEvent start, ITraceEvent end)
		{
			_Trace = trace;
			_Filter = filter ?? new TracedEventsFilter.AllEvents();
			_First = start?.SerialNumber ?? 0;
			_Last = end?.SerialNumber ?? int.MaxValue;
			_Position = _First - 1;
		}

		public int GetTotalEventCount() => _Trace.GetEventCount();

		public ITraceEvent GetCurrentEvent() => _Position >= _First ? _Trace.GetEvent(_Position) : null;

		/// <summary>A backward read before any other starts at the last event.</summary>
		public ITraceEvent ReadNextEvent(ReadMode mode)
		{
			int step = mode == ReadMode.Backward ? -1 : 1;
			int start = step < 0 && _Position < _First ? Math.Min(_Last, _Trace.GetEventCount() - 1) : _Position + step;
			for (int i = start; i >= _First && i <= _Last && i < _Trace.GetEventCount(); i += step)
			{
				var e = _Trace.GetEvent(i);
				if (_Filter.Matches(e))
				{
					_Position = i;
					return e;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Steps from an event of a trace to the next event of a set of tracepoints, not past a last
	/// event (when one is given).
	/// </summary>
	public class TracepointEventCursor
	{
		readonly RecordedTraceEvents _Trace;
		readonly DravidorDevTools.Debugging.Tracing.TracepointEventSet _Set;
		readonly ITraceEvent _From, _To;

		public TracepointEventCursor(RecordedTraceEvents trace, DravidorDevTools.Debugging.Tracing.TracepointEventSet set, ITraceEvent from, ITraceEvent to)
		{
			_Trace = trace;
			_Set = set;
			_From = from;
			_To = to;
		}

		/// <summary>
		/// The first event of the set after the starting event in the direction (from the start of
		/// the trace, or its end going backward, without one); null when there is none.
		/// </summary>
		public ITraceEvent FindNextMatchingEvent(ReadMode direction)
		{
			int step = direction == ReadMode.Backward ? -1 : 1;
			int count = _Trace.GetEventCount();
			int start = _From?.SerialNumber ?? (step > 0 ? -1 : count);
			for (int i = start + step; i >= 0 && i < count; i += step)
			{
				if (_To != null && (step > 0 ? i > _To.SerialNumber : i < _To.SerialNumber))
					break;
				var e = _Trace.GetEvent(i);
				if (_Set.Contains(e))
					return e;
			}
			return null;
		}
	}

	/// <summary>
	/// The events of a trace by number.
	/// </summary>
	public static class TraceModel
	{
		public static ITraceEvent GetEvent(Tracepoint2 trace, int index) => trace?.GetEvent(index);

		/// <summary>
		/// The data of a trace: its events by serial number and the source documents they refer
		/// to. A trace being recorded reads its documents from disk; a trace loaded from a file
		/// may carry their contents.
		/// </summary>
		public abstract class Tracepoint2
		{
			/// <summary>The event with the serial number, or null.</summary>
			public abstract ITraceEvent GetEvent(int index);
			/// <summary>The number of events.</summary>
			public abstract int CountEvents();
			/// <summary>The stored document with the zero-based number, or null.</summary>
			public abstract StoredDocument GetStoredDocument(int index);
			/// <summary>True while the trace is being recorded, so its documents are the files on disk.</summary>
			public abstract bool IsRecording();
		}
	}

	/// <summary>
	/// The recorded events of a debug session: tracepoint groups with their tracepoints, the events
	/// they recorded, and the source documents the events refer to.
	/// </summary>
	public class RecordedTraceEvents : TraceModel.Tracepoint2, EmbeddedTraceSession, IDebuggerFileMapping, IDisposable
	{
		readonly string _Path;
		readonly ISourceDocumentProvider _SourceProvider;
		readonly TraceOpenOptions _Options;
		readonly List<RecordedEvent> _Events = new List<RecordedEvent>();
		readonly List<StoredDocument> _Documents = new List<StoredDocument>();
		readonly List<StoredTracepoint> _Tracepoints = new List<StoredTracepoint>();
		readonly Dictionary<PersistentTracepointLocation, TracepointGroup> _Groups = new Dictionary<PersistentTracepointLocation, TracepointGroup>();
		RecordedEventAnnotationCollection _Annotations;

		public RecordedTraceEvents(string tracePath, ISourceDocumentProvider sourceProvider, TraceOpenOptions options, int flags, object reserved1, object reserved2, object reserved3, object reserved4)
		{
			_Path = tracePath;
			_SourceProvider = sourceProvider;
			_Options = options;
		}

		public string TraceFilePath => _Path;
		public string FriendlyName => _Path == null ? null : System.IO.Path.GetFileNameWithoutExtension(_Path);
		public RecordedEventAnnotationCollection Annotations => _Annotations;

		public event Action<ITraceFileAppender<TraceStreamKind>> TraceBeingSaved;

		public int GetEventCount()
		{
			lock (_Events)
				return _Events.Count;
		}

		public override int CountEvents() => GetEventCount();
		public override StoredDocument GetStoredDocument(int index) => GetDocument(index);
		public override bool IsRecording() => !_Options.ReadOnly;

		/// <summary>What the event with the index shows in a list of the trace's events (empty past the last one).</summary>
		public TraceEventInfo DescribeRecordedEvent(int index) => GetEvent(index) is RecordedEvent e ? e.Info : default;

		public override ITraceEvent GetEvent(int index)
		{
			lock (_Events)
				return index >= 0 && index < _Events.Count ? _Events[index] : null;
		}

		public TracepointGroup CreateTracepointGroup(PersistentTracepointLocation location, string title, TracepointTypeIcon icon, ITracepointDefinition definition)
		{
			lock (_Groups)
			{
				if (!_Groups.TryGetValue(location, out var group))
					_Groups[location] = group = new TracepointGroup(this, location, title, icon, definition);
				return group;
			}
		}

		/// <summary>Steps through the trace from an event to the events of a set of tracepoints.</summary>
		public TracepointEventCursor StepToEvent(DravidorDevTools.Debugging.Tracing.TracepointEventSet set, ITraceEvent from, ITraceEvent to) => new TracepointEventCursor(this, set, from, to);

		/// <summary>The trace's document of a file that recorded instructions are in (kept with the trace from the first time it is seen); null for no file.</summary>
		public MappedSourceFile LookupSourceFile(DocumentPath file, string directoryHint)
		{
			var document = FindStoredDocument(file, null);
			return document != null ? new MappedSourceFile(file.FullPath, document.ID) : null;
		}

		/// <summary>
		/// The stored document for the path, added with the given text (or the text the source
		/// provider finds) on first use.
		/// </summary>
		public StoredDocument FindStoredDocument(DocumentPath path, string text)
		{
			if (!path.IsValid)
				return null;
			lock (_Documents)
			{
				var existing = _Documents.FirstOrDefault(d => d.Path == path);
				if (existing != null)
					return existing;
				byte[] contents = text != null ? Encoding.UTF8.GetBytes(text) : _SourceProvider?.ResolveDocument(path, null, true)?.Contents;
				var entry = new StoredDocument(_Documents.Count, path, contents);
				_Documents.Add(entry);
				return entry;
			}
		}

		public StoredDocument GetDocument(int id)
		{
			lock (_Documents)
				return id >= 0 && id < _Documents.Count ? _Documents[id] : null;
		}

		/// <summary>
		/// Starts a new batch of events, after which annotations are applied again.
		/// </summary>
		public void BeginAddingEvents()
		{
			_Annotations = null;
		}

		public void ApplyAnnotations(object source, RecordedEventAnnotationCollection annotations)
		{
			_Annotations = annotations;
		}

		public TraceEventIterator IterateEvents(TracedEventsFilter filter, ITraceEvent start, ITraceEvent end) => new TraceEventIterator(this, filter, start, end);

		internal int Append(StoredTracepoint tracepoint, TraceStream[] data, TraceEventInfo info)
		{
			lock (_Events)
			{
				int first = _Events.Count;
				foreach (var stream in data ?? Array.Empty<TraceStream>())
					_Events.Add(new RecordedEvent(_Events.Count, tracepoint, stream, info));
				return first;
			}
		}

		/// <summary>Saves a trace being recorded into its file, then lets go of the events.</summary>
		public void Dispose()
		{
			if (!_Options.ReadOnly && _Path != null)
				Save();
			lock (_Events)
				_Events.Clear();
		}

		void Save()
		{
			RecordedEvent[] events;
			lock (_Events)
				events = _Events.ToArray();
			using (var archive = new ZipArchive(File.Create(_Path), ZipArchiveMode.Create))
			{
				TraceBeingSaved?.Invoke(new Appender(archive));
				TraceFileFormat.WritePart(archive, TraceFileFormat.UserHeader, w => w.Write((byte)0));
				StoredTracepoint[] tracepoints;
				lock (_Groups)
					tracepoints = _Tracepoints.ToArray();
				var groups = tracepoints.Select(t => t.Group).Distinct().ToList();
				TraceFileFormat.WritePart(archive, TraceFileFormat.Tracepoints, w =>
				{
					w.Write(groups.Count);
					foreach (var group in groups)
					{
						w.WriteText(group.Location.Kind);
						w.WriteText(group.Location.Scope);
						w.WriteText(group.Location.ID);
						w.WriteText(group.Title);
						w.Write((int)group.Icon);
					}
					w.Write(tracepoints.Length);
					foreach (var tracepoint in tracepoints)
					{
						w.Write(groups.IndexOf(tracepoint.Group));
						w.WriteText(tracepoint.Position.FilePath);
						w.Write(tracepoint.Position.LineIndex);
						w.WriteText(tracepoint.Name);
						w.WriteBytes(TraceFileFormat.WriteSchema(tracepoint.Schema));
					}
				});
				TraceFileFormat.WritePart(archive, TraceFileFormat.Events, w =>
				{
					w.Write(events.Length);
					foreach (var e in events)
					{
						w.Write(Array.IndexOf(tracepoints, e.Tracepoint));
						w.Write((int)e.Info.Icon);
						w.WriteText(e.Info.Text);
						w.Write(e.Info.Timestamp);
						w.Write((int)e.Info.Flags);
						w.Write(e.Info.Depth);
						w.WriteBytes(e.Data);
					}
				});
				StoredDocument[] documents;
				lock (_Documents)
					documents = _Documents.ToArray();
				TraceFileFormat.WritePart(archive, TraceFileFormat.Documents, w =>
				{
					w.Write(documents.Length);
					foreach (var document in documents)
					{
						w.WriteText(document.Path.FullPath);
						w.WriteBytes(document.Contents);
					}
				});
				if (_Annotations != null)
					TraceFileFormat.WritePart(archive, TraceFileFormat.Annotations, w => TraceFileFormat.WriteAnnotationSets(w, new[] { _Annotations }));
			}
		}

		/// <summary>Writes the streams of the TraceBeingSaved handlers as parts of the file, named by their extension.</summary>
		class Appender : ITraceFileAppender<TraceStreamKind>
		{
			readonly ZipArchive _Archive;

			public Appender(ZipArchive archive) => _Archive = archive;

			public Stream CreateStream(string extension, TraceStreamKind kind, CompressionAlgorithm algorithm, int blockSize, CompressionLevel level, object header, object options)
			{
				return _Archive.CreateEntry(extension, algorithm == CompressionAlgorithm.None ? System.IO.Compression.CompressionLevel.NoCompression : System.IO.Compression.CompressionLevel.Optimal).Open();
			}
		}

		/// <summary>
		/// A group of tracepoints, shown as one entry in the tracepoint list.
		/// </summary>
		public class TracepointGroup : ITracepointDefinition
		{
			readonly RecordedTraceEvents _Owner;

			internal TracepointGroup(RecordedTraceEvents owner, PersistentTracepointLocation location, string title, TracepointTypeIcon icon, ITracepointDefinition definition)
			{
				_Owner = owner;
				Location = location;
				Title = title;
				Icon = icon;
				Definition = definition;
			}

			public PersistentTracepointLocation Location { get; }
			public string Title { get; }
			public TracepointTypeIcon Icon { get; }
			public ITracepointDefinition Definition { get; }

			public bool IsTrailing() => Definition?.IsTrailing() ?? false;
			public ITracepointAttribute GetNestingLevel() => Definition?.GetNestingLevel();
			public TraceModel.Tracepoint2 GetTrace() => _Owner;
			public void EnsureLoaded() => Definition?.EnsureLoaded();
			public CodedTracepoint GetCodedTracepoint() => Definition?.GetCodedTracepoint();
			public CodedTracepoint ToCodedTracepoint() => GetCodedTracepoint();

			public StoredTracepoint CreateTracepoint(TracepointPosition position, string name, object schema, object options)
			{
				var tracepoint = new StoredTracepoint(_Owner, this, position, name, schema);
				lock (_Owner._Groups)
					_Owner._Tracepoints.Add(tracepoint);
				return tracepoint;
			}
		}

		private class RecordedEvent : ITraceEvent
		{
			readonly byte[] _Data;
			readonly TraceEventInfo _Info;

			public RecordedEvent(int serialNumber, StoredTracepoint tracepoint, TraceStream data, TraceEventInfo info)
			{
				SerialNumber = serialNumber;
				Tracepoint = tracepoint;
				_Data = data.ToArray();
				_Info = info;
				ProcessingTimestamp = DateTime.Now.TimeOfDay;
			}

			public int SerialNumber { get; }
			public ulong TargetTimestamp => _Info.Timestamp;
			public TimeSpan ProcessingTimestamp { get; }
			public IStoredPhysicalTracepoint Tracepoint { get; }
			public byte[] Data => _Data;
			public TraceEventInfo Info => _Info;
			public bool IsFavorite { get; set; }
			public bool IsInjected => false;
			public string UserFriendlyName => _Info.Text;
			public EventPresenterState PresenterState { get; } = new EventPresenterState();
		}
	}

	/// <summary>
	/// One tracepoint of a trace; the events it records are appended to the trace.
	/// </summary>
	public class StoredTracepoint : ITraceEventSink, IStoredPhysicalTracepoint
	{
		readonly RecordedTraceEvents _Trace;

		internal StoredTracepoint(RecordedTraceEvents trace, RecordedTraceEvents.TracepointGroup group, TracepointPosition position, string name, object schema)
		{
			_Trace = trace;
			Group = group;
			Position = position;
			Name = name;
			Schema = schema;
		}

		public RecordedTraceEvents.TracepointGroup Group { get; }
		public TracepointPosition Position { get; }
		public DebuggerSourceLocation? SourceLocation => Position.FilePath != null ? new DebuggerSourceLocation(new DocumentPath(Position.FilePath), Position.LineIndex + 1) : null;
		public string Name { get; }
		public object Schema { get; }
		public ITracepointDefinition LogicalTracepoint => Group;

		/// <summary>
		/// Appends the events and returns the serial number of the first. A coded tracepoint that
		/// defined this tracepoint counts the events in its runtime state.
		/// </summary>
		public int AppendEvents(TraceStream[] data, TraceEventInfo info)
		{
			int first = _Trace.Append(this, data, info);
			var coded = Group.GetCodedTracepoint();
			if (coded != null && data != null)
			{
				var state = coded.GetAttachedTracepoint();
				if (state == null)
					coded.Attach(state = new CodedTracepoint.RuntimeState(_Trace));
				for (int i = 0; i < data.Length; i++)
					state.AddEvent(first + i);
			}
			return first;
		}
	}

	/// <summary>
	/// How the timeline shows an event; it links each shown event to the one shown before it.
	/// </summary>
	public class EventPresenterState
	{
		public ITraceEvent PreviousEvent { get; private set; }

		public void NotifySequenceForwardLink(ITraceEvent previous) => PreviousEvent = previous;
	}

	/// <summary>
	/// A timeline entry that counts loop iterations.
	/// </summary>
	public interface IGUIAwareTraceEvent
	{
		int GetIterationNumber();
	}
}
