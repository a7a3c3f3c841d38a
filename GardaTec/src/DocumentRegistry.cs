/*
 * Keeps a per-session table of documents, giving each a list position as its index and a display
 * name unique within the session. Debugger frames carry file indices in complemented form (-1 -
 * index): RebaseLocations rewrites the resolver's indices into that form and records breakpoint
 * lines, and CollectSourceLocations and the index lookups decode them back. A non-negative value
 * never decodes to a registry index. The three maps are read and changed only under
 * TrackingStateLock, and ResetFromScopes must run on the dispatcher's thread.
 */
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

public class DocumentRegistry : DocumentRegistryBase
{
	/// <summary>
	/// Used only to check the calling thread in ResetFromScopes.
	/// </summary>
	readonly UiDispatcher dispatcher;
	/// <summary>
	/// Three views of the same records, kept in step by IndexTracking: by path, by unique display
	/// name, and by position, where list position equals the record's Index.
	/// </summary>
	readonly Dictionary<DocumentPath, TrackedDocument> docPathToTrackingInfo = new Dictionary<DocumentPath, TrackedDocument>();
	readonly Dictionary<string, TrackedDocument> SessionFileNameToTrackingInfo = new Dictionary<string, TrackedDocument>();
	readonly List<TrackedDocument> IndexToTrackingInfo = new List<TrackedDocument>();
	readonly object TrackingStateLock = new object();
	public DocumentRegistry(UiDispatcher dispatcher)
	{
		this.dispatcher = dispatcher;
	}

	public string GetDisplayName(DocumentPath documentPath)
	{
		lock (TrackingStateLock)
		{
			if (docPathToTrackingInfo.TryGetValue(documentPath, out var rec))
				return rec.DisplayName;
		}

		// An unregistered path falls back to its bare file name.
		return documentPath.FileName;
	}

	public string GetDisplayNameAt(int fileIndex)
	{
		lock (TrackingStateLock)
			return IndexToTrackingInfo.TryGet(DecodeIndex(fileIndex) ?? -1)?.DisplayName;
	}

	/// <summary>
	/// Returns the existing record for a path, or creates one, so repeated calls with one path
	/// return one record.
	/// </summary>
	TrackedDocument IndexTracking(DocumentPath docPath)
	{
		lock (TrackingStateLock)
		{
			if (docPathToTrackingInfo.TryGetValue(docPath, out var existing))
				return existing;
			var unique = docPath.FileName;
			int next = 2;
			// Name collisions get a numeric suffix before the extension: if "a.cs" is taken,
			// "a-2.cs" is tried next, then "a-3.cs", until a free name is found.
			while (SessionFileNameToTrackingInfo.ContainsKey(unique))
			{
				string name = docPath.NameWithoutExtension;
				string ext = docPath.Extension;
				unique = $"{name}-{next++}{ext}";
			}

			// The index is the list count before the Add, so it equals the record's position in
			// IndexToTrackingInfo.
			var rec = new TrackedDocument(docPath, IndexToTrackingInfo.Count, unique);
			docPathToTrackingInfo[docPath] = rec;
			SessionFileNameToTrackingInfo[unique] = rec;
			IndexToTrackingInfo.Add(rec);
			return rec;
		}
	}

	public DocumentPath FindDocumentByName(string sessionFileName)
	{
		lock (TrackingStateLock)
		{
			if (string.IsNullOrEmpty(sessionFileName))
			{
				// An empty name resolves to the only document when exactly one is registered; with
				// none or several it gives default.
				if (SessionFileNameToTrackingInfo.Count == 1)
				{
					var singleton = SessionFileNameToTrackingInfo.First();
					return singleton.Value.Path;
				}

				return default;
			}

			if (SessionFileNameToTrackingInfo.TryGetValue(sessionFileName, out var rec))
				return rec.Path;

			return default;
		}
	}

	public void Register(DocumentPath documentPath)
	{
		IndexTracking(documentPath);
	}

	internal void ResetFromScopes(IEnumerable<PersistentScope> scopes)
	{
		dispatcher.VerifyAccess();
		// Null scopes are treated as an empty sequence.
		foreach (var scope in scopes ?? new PersistentScope[0])
			IndexTracking(scope.FilePath);
	}

	/// <summary>
	/// Maps 0 to -1 and 3 to -4; applying it twice gives the original value back.
	/// </summary>
	public static int ComplementIndex(int visibleIndex) => -1 - visibleIndex;

	/// <summary>
	/// Inverse of ComplementIndex for negative input, for example -4 gives 3; zero and positive
	/// values give null.
	/// </summary>
	public static int? DecodeIndex(int index)
	{
		if (index >= 0) return null;
		return (-1 - index);
	}

	public void CollectSourceLocations(DebugInfo.DebugMethodInfo state, HashSet<DebuggerSourceLocation> setToPopulate, bool onlyTopFrame)
	{
		DebugInfo.SequencePointGroup[] threads;
		if (onlyTopFrame)
		{
			int topThreadIndex = state.SelectedThreadIndex;
			// A missing thread array or an out-of-range selected thread adds nothing.
			if (state.Threads == null || topThreadIndex < 0 || topThreadIndex >= state.Threads.Length)
				return;
			threads = new[] { state.Threads[topThreadIndex] };
		}
		else
			threads = state.Threads ?? new DebugInfo.SequencePointGroup[0];

		foreach (var thread in threads)
		{
			// With onlyTopFrame, only the first frame of the selected thread is used.
			IEnumerable<DebugInfo.FrameRecord> frames = onlyTopFrame ? thread.Frames?.Take(1) : thread.Frames;
			foreach (var frame in frames ?? new DebugInfo.FrameRecord[0])
			{
				int? index = DecodeIndex(frame.FileIndex);
				TrackedDocument track = null;
				if (index.HasValue && index.Value >= 0)
				{
					lock (TrackingStateLock)
					{
						if (index.Value < IndexToTrackingInfo.Count)
							track = IndexToTrackingInfo[index.Value];
					}
				}

				if (track != null)
					setToPopulate.Add(new DebuggerSourceLocation(track.Path, frame.LineIndex + 1));
			}
		}
	}

	public void RebaseLocations(DebugInfo.DebugMethodInfo state, IPathResolver resolver)
	{
		foreach (var thread in state.Threads ?? new DebugInfo.SequencePointGroup[0])
		{
			if (thread.Frames != null)
			{
				for (var i = 0; i < thread.Frames.Length; i++)
				{
					var documentPath = resolver.ResolvePath(thread.Frames[i].FileIndex);
					// Frames whose resolved path is not valid keep their original FileIndex and
					// add no breakpoint line.
					if (documentPath.IsValid)
					{
						TrackedDocument doc = IndexTracking(documentPath);
						// The line is stored zero-based, matching the lineIndex that HasBreakpoint
						// later receives.
						doc.AddBreakpointLine(thread.Frames[i].LineIndex);
						// The frame is changed in place, so afterwards its FileIndex refers to
						// this registry rather than to the resolver.
						thread.Frames[i].FileIndex = ComplementIndex(doc.Index);
					}
				}
			}
		}
	}

	public string BuildDebuggerStateNote(ExecutionSnapshot snapshot)
	{
		var writer = new ResultWriterBase.StopStateWriter();
		// The registry is passed so the writer can turn complemented file indices into document
		// names.
		writer.WriteExecutionState(snapshot, this);
		string text = writer.GetSessionKey();
		return "\nBelow is the most recent debugger state:\n```json\n" + text + "\n```\n\n";
	}

	public DocumentPath GetDocumentPath(int fileIndex)
	{
		int? index = DecodeIndex(fileIndex);
		lock (TrackingStateLock)
			return IndexToTrackingInfo.TryGet(index ?? -1)?.Path ?? default;
	}

	public string GetDisplayNameOf(int fileIndex)
	{
		int? index = DecodeIndex(fileIndex);
		lock (TrackingStateLock)
			return IndexToTrackingInfo.TryGet(index ?? -1)?.DisplayName;
	}

	public bool HasBreakpoint(DocumentPath docPath, int lineIndex)
	{
		lock (TrackingStateLock)
		{
			if (docPathToTrackingInfo.TryGetValue(docPath, out var existing))
				return existing.HasBreakpointLine(lineIndex);
		}

		// An unregistered document has no breakpoint lines.
		return false;
	}

	/// <summary>
	/// Fixed identity (path, index, display name) plus a growing set of zero-based breakpoint
	/// lines; duplicate lines are kept once.
	/// </summary>
	public class TrackedDocument
	{
		public readonly DocumentPath Path;
		public readonly int Index;
		public readonly string DisplayName;
		readonly HashSet<int> lineIndices = new HashSet<int>();
		public TrackedDocument(DocumentPath path, int index, string displayName)
		{
			Path = path;
			Index = index;
			DisplayName = displayName;
		}

		public override string ToString()
		{
			return DisplayName;
		}

		internal void AddBreakpointLine(int lineIndex)
		{
			lineIndices.Add(lineIndex);
		}

		public bool HasBreakpointLine(int lineIndex)
		{
			return lineIndices.Contains(lineIndex);
		}
	}
}
