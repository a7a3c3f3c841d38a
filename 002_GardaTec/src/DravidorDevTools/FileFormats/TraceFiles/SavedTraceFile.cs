// Stand-in for the trace file engine's reader of saved debug sessions (.dbgsession files) and for
// the streams it stores beside the events (the expression index, the address index, the live
// watch values). Like RecordedTraceEvents (the stand-in for the engine's recorder), it does
// not read or write the trace file format: a saved session opens as an empty read-only trace with
// no stored streams, whose annotation sets live in memory; the recording of live watch values
// keeps none. The IDE's replay, annotation and live-watch code runs over it unchanged.
using System;
using System.Collections.Generic;
using System.IO;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;

namespace DravidorDevTools.FileFormats.TraceFiles
{
	/// <summary>A saved debug session opened for replay.</summary>
	public class ff12 : RecordedTraceEvents
	{
		readonly dqn2 _SchemaFactory;

		/// <param name="schemaFactory">Decides how each tracepoint schema stored in the file is read.</param>
		public ff12(string path, ISourceDocumentProvider sourceProvider, dqn2 schemaFactory)
			: base(path, sourceProvider, new TraceOpenOptions(true), 0, null, null, null, null)
		{
			_SchemaFactory = schemaFactory;
		}

		/// <summary>The file's header: what is stored with the session besides its events.</summary>
		public Header fmt1 { get; } = new Header();

		/// <summary>The header, to be changed before pwg2 writes it back.</summary>
		public Header obh2() => fmt1;

		/// <summary>Writes the changed header back into the file; the stand-in keeps it in memory only.</summary>
		public void pwg2()
		{
		}

		/// <summary>The expression index stored with the events, or null (the stand-in stores none).</summary>
		public Stream ort() => null;
		/// <summary>The address index (addresses of the source lines), or null (the stand-in stores none).</summary>
		public Stream w7c1() => null;
		/// <summary>The recorded live watch values, or null (the stand-in stores none).</summary>
		public Stream pih2() => null;

		/// <summary>The sources of the debugged process stored with the session (none in the stand-in).</summary>
		public StoredSource[] cl4() => Array.Empty<StoredSource>();

		/// <summary>The number of source documents stored with the session.</summary>
		public int hi2()
		{
			int count = 0;
			while (GetDocument(count) != null)
				count++;
			return count;
		}

		/// <summary>The stored source document with the index, or null past the last one.</summary>
		public wt92 gi(int index) => GetDocument(index);

		/// <summary>The source file stored under the index, or null.</summary>
		public SavedFileRecord GetStoredFileSummary(int index) => GetDocument(index) is wt92 document ? new SavedFileRecord(document.axk2) : null;

		/// <summary>The user header of the file (see t5p1), or null.</summary>
		public byte[] GetMutableAreaContents() => Dravidor.IDE.Framework.Debugging.Recording.t5p1.hrm1(TraceFilePath);

		/// <summary>The names of the graphs stored with the session (none in the stand-in).</summary>
		public string[] GetStoredGraphNames() => Array.Empty<string>();

		public class Header
		{
			/// <summary>The annotation sets of the sessions that annotated the trace; the last one is shown.</summary>
			public RecordedEventAnnotationCollection[] AdvancedEventAnnotationSets;
		}

		/// <summary>A source of the debugged process, as the session stored it.</summary>
		public class StoredSource
		{
			readonly lcx2 _Source;

			public StoredSource(lcx2 source) => _Source = source;

			/// <summary>The source, or null when it cannot be used.</summary>
			public lcx2 gx() => _Source;
		}
	}

	/// <summary>Reads the schemas of the tracepoints stored in a trace, and makes their decoders.</summary>
	public interface dqn2
	{
		ke22 CreateDecoder(ref MemoryChunk chunk, v2h.oic context);
		hok2 ReadSchema(ref MemoryChunk chunk, v2h.oic context);
	}

	/// <summary>Decodes the events of a stored tracepoint.</summary>
	public interface ke22
	{
	}

	/// <summary>The schema of a stored tracepoint's events.</summary>
	public class hok2
	{
	}

	/// <summary>A schema without fields.</summary>
	public class zl81 : hok2
	{
	}

	public static class v2h
	{
		/// <summary>What a schema reader knows about the trace it reads from.</summary>
		public class oic
		{
		}
	}

	/// <summary>
	/// The sources of the debugged process, as the workspace's source views browse them: the
	/// workspace's tracepoint source (WorkspaceStateTracker.ziy2) while a trace is open, its
	/// indexing task being the reading of the sources' metadata.
	/// </summary>
	public interface k8z1 : ITracepointSource
	{
		lcx2[] Sources { get; }
		BackgroundTasks Metadata { get; }
		event Action Invalidated;
		x1i2 GetDocumentSource(DocumentPath path);
		void SetEnabled(bool enabled);

		BackgroundTasks ITracepointSource.GetIndexingTask() => Metadata;

		/// <summary>The tracepoints of the stored sources: the stand-in reads no stored sources (see the top of this file), so none.</summary>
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
	public interface lcx2
	{
	}

	/// <summary>Where the text of a document of the debugged process comes from.</summary>
	public interface x1i2
	{
	}

	public static class mn51
	{
		/// <summary>Reads the expression index stored with a trace; the stand-in has none to read and gives an empty index.</summary>
		public static TraceReaderFactory lma2(Stream stream) => new ExpressionRegistry();
	}
}

namespace Dravidor.IDE.Framework.Debugging.Recording
{
	public static class t5p1
	{
		static readonly System.Collections.Generic.Dictionary<string, byte[]> _Headers = new System.Collections.Generic.Dictionary<string, byte[]>();

		/// <summary>The user header of a saved session file (bit 0 of its first byte: protected from cleanup), or null; the stand-in keeps headers in memory.</summary>
		public static byte[] hrm1(string path)
		{
			lock (_Headers)
				return _Headers.TryGetValue(path, out var header) ? (byte[])header.Clone() : null;
		}

		/// <summary>Replaces the user header of a saved session file.</summary>
		public static void UpdateMutableFileData(string path, byte[] header)
		{
			lock (_Headers)
				_Headers[path] = (byte[])header.Clone();
		}
	}
}

/// <summary>
/// The recording of the live watches' values during a session, saved into the session's trace
/// (the "vars" stream). The stand-in keeps no values: nothing is replayed from a saved session.
/// </summary>
public class SessionWriter : IDisposable
{
	bool _Enabled = true;

	/// <param name="recordedValues">The values stored with a replayed session, or null.</param>
	public SessionWriter(UiDispatcher dispatcher, PreferenceStore<DebuggerGraphPreferences> graphPreferences, PreferenceStore<LiveWatchPreferences> liveWatchPreferences, Stream recordedValues)
	{
	}

	/// <summary>Whether there are recorded values to save.</summary>
	public bool y8k1() => false;

	/// <summary>Turns the recording on or off.</summary>
	public void uz62(bool enable) => _Enabled = enable;

	public bool IsEnabled => _Enabled;

	/// <summary>The recorded value of the expression, or null.</summary>
	public DebugValue d142(WatchExpressionRequest expression) => null;

	/// <summary>Writes the recorded values into the session's trace.</summary>
	public void k47(Stream stream)
	{
	}

	public void Dispose()
	{
	}
}

/// <summary>Takes the tracepoint hits that the debug engine reports.</summary>
public interface ITracepointSink
{
	void pio2(GigatracepointHit[] receivedTracepoints, IAddressResolver options);
}
