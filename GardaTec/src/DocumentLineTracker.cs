/*
 * Keeps line-anchored breakpoints on the right lines of tracked files as edits insert or delete
 * lines. DocumentLineTracker holds one TrackedDocument per path. A DocumentBinding ties an editor
 * model to its TrackedDocument, turns each edit that changes the line count into a line shift, and
 * re-keys the entry when the file is renamed. While tracking is enabled, each document also
 * records its shifts since load, so ToOriginalLine and ToCurrentLine can map lines between the
 * loaded text and the current buffer. Disabling tracking drops that history, and
 * RemoveUnusedDocuments then discards entries that CanRelease allows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;

public class DocumentLineTracker
{
	readonly MainWorkspace _workspace;
	/// <summary>
	/// Exists only while tracking is enabled and is null otherwise, so GetDocument returns null for
	/// saved lookups while tracking is off.
	/// </summary>
	Dictionary<DocumentPath, TrackedDocument> _saved;
	/// <summary>
	/// Passed as the load flag to every new document, so documents created while tracking is on
	/// start with a fresh shift history.
	/// </summary>
	bool _readOnly;
	/// <summary>
	/// Every document GetDocument creates lands here whatever the tracking state, and _saved, when
	/// present, receives the same instances.
	/// </summary>
	readonly Dictionary<DocumentPath, TrackedDocument> _unsaved = new Dictionary<DocumentPath, TrackedDocument>();

	public DocumentLineTracker(MainWorkspace workspace)
	{
		this._workspace = workspace;
	}

	/// <summary>
	/// Overridable factory that GetDocument uses for each new entry.
	/// </summary>
	protected virtual TrackedDocument CreateDocument(DocumentPath path, bool load)
	{
		return new TrackedDocument(this, path, load);
	}

	public DocumentBinding CreateBinding(IProjectDocument document, DocumentModel model, NodeOptions options)
	{
		return new DocumentBinding(this, document, model, options);
	}

	/// <summary>
	/// Looks the path up in _saved or _unsaved. On a miss with createIfNotFound, it builds one
	/// document and stores it in both dictionaries (in _saved only when that exists), so both views
	/// share the instance. An invalid path, or a saved lookup while tracking is off, gives null.
	/// </summary>
	public TrackedDocument GetDocument(DocumentPath path, bool createIfNotFound, bool saved)
	{
		if (!path.IsValid)
			return null;
		Dictionary<DocumentPath, TrackedDocument> dictionary = saved ? this._saved : this._unsaved;
		if (dictionary == null)
			return null;
		TrackedDocument document;
		if (!dictionary.TryGetValue(path, out document))
		{
			if (!createIfNotFound)
				return null;
			dictionary[path] = document = this.CreateDocument(path, this._readOnly);
			if (saved)
			{
				this._unsaved[path] = document;
			}
			else
			{
				if (this._saved != null)
					this._saved[path] = document;
			}
		}
		return document;
	}

	/// <summary>
	/// Turning tracking on rebuilds _saved from _unsaved and loads each document at its current
	/// path, which resets its shift history and debug info. Turning it off drops _saved and unloads
	/// every document, so later line mappings return their input unchanged.
	/// </summary>
	protected void SetTrackingEnabled(bool readOnly)
	{
		this._readOnly = readOnly;
		if (readOnly)
		{
			this._saved = new Dictionary<DocumentPath, TrackedDocument>();
			foreach (KeyValuePair<DocumentPath, TrackedDocument> keyValuePair in this._unsaved)
			{
				keyValuePair.Value.Load(keyValuePair.Key);
				this._saved[keyValuePair.Key] = keyValuePair.Value;
			}
		}
		else
		{
			this._saved = null;
			foreach (TrackedDocument document in this._unsaved.Values)
				document.Unload();
		}
	}

	/// <summary>
	/// Does nothing while tracking is on. Otherwise it clears every document's breakpoints and then
	/// iterates a ToArray copy, so entries can be removed inside the loop.
	/// </summary>
	public void RemoveUnusedDocuments()
	{
		if (this._saved != null)
			return;
		foreach (TrackedDocument document in this._unsaved.Values)
			document.ClearBreakpoints();
		foreach (KeyValuePair<DocumentPath, TrackedDocument> keyValuePair in this._unsaved.ToArray())
		{
			if (keyValuePair.Value.CanRelease)
				this._unsaved.Remove(keyValuePair.Key);
		}
	}

	public class TrackedDocument
	{
		readonly DocumentLineTracker _tracker;
		DocumentBinding _binding;
		/// <summary>
		/// Split file text, used only while no editor binding is attached; setting Binding resets
		/// it, so a later read reloads the file.
		/// </summary>
		string[] _linesCache;
		/// <summary>
		/// Shift history since Load: null while unloaded (mapping then passes lines through) and
		/// empty right after Load.
		/// </summary>
		List<LineShift> _shifts;
		DebugInfoHolder _debugInfo;
		DocumentPath _loadedPath;
		DocumentPath _path;

		public event EventHandler Changed;

		public DocumentBinding Binding
		{
			get
			{
				return this._binding;
			}
			set
			{
				this._binding = value;
				this._linesCache = null;
			}
		}

		/// <summary>
		/// Returns null while bound, because the editor model is then the source. Otherwise the
		/// workspace text is split on '\n' once and cached, leaving any '\r' for GetLine to trim.
		/// </summary>
		protected string[] GetLines()
		{
			if (this._binding != null)
				return null;
			return this._linesCache ?? (this._linesCache = this._tracker._workspace.GetDocumentText(this.Path, -1).Split(new char[] { '\n' }));
		}

		/// <summary>The text of a zero-based line: from the editor's model while the document is open, else from the file; null past the end.</summary>
		public string GetLine(int line)
		{
			if (this._binding != null)
				return this._binding.GetLineTexts(line).FirstOrDefault();
			string[] lines = this.GetLines();
			return line >= 0 && line < lines.Length ? lines[line].TrimEnd('\r') : null;
		}

		internal DebugInfoHolder DebugInfo
		{
			get
			{
				return this._debugInfo;
			}
			private set
			{
				this._debugInfo = value;
			}
		}

		/// <summary>
		/// A document may be dropped only when it has recorded no shifts and was not loaded under a
		/// path other than its current one.
		/// </summary>
		public bool CanRelease
		{
			get
			{
				if (!DataExtensions.IsNullOrEmpty<LineShift>(this._shifts))
					return false;
				if (this.LoadedPath.IsValid && this.LoadedPath != this.Path)
					return false;
				return true;
			}
		}

		public DocumentPath LoadedPath
		{
			get
			{
				return this._loadedPath;
			}
			private set
			{
				this._loadedPath = value;
			}
		}

		public DocumentPath Path
		{
			get
			{
				return this._path;
			}
			internal set
			{
				this._path = value;
			}
		}

		/// <summary>
		/// Breakpoints keyed by their current zero-based line; RemoveBreakpoint deletes a key as
		/// soon as its list empties.
		/// </summary>
		readonly Dictionary<int, List<ILineBreakpoint>> _breakpoints
				= new Dictionary<int, List<ILineBreakpoint>>();

		public TrackedDocument(DocumentLineTracker tracker, DocumentPath path, bool load)
		{
			this._tracker = tracker;
			this.Path = path;
			if (load)
				this.Load(path);
		}

		/// <summary>
		/// Files the breakpoint under its Line, creating the list for a new line, and raises
		/// Changed.
		/// </summary>
		internal void AddBreakpoint(ILineBreakpoint breakpoint)
		{
			DataExtensions.GetOrInsertNew<int, List<ILineBreakpoint>>(this._breakpoints, breakpoint.Line).Add(breakpoint);
			this.Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Returns false, without raising Changed, when the breakpoint is not listed under its
		/// current Line.
		/// </summary>
		internal bool RemoveBreakpoint(ILineBreakpoint breakpoint)
		{
			int line = breakpoint.Line;
			List<ILineBreakpoint> list;
			if (!this._breakpoints.TryGetValue(line, out list) || !list.Remove(breakpoint))
				return false;
			if (list.Count == 0)
				this._breakpoints.Remove(line);
			this.Changed?.Invoke(this, EventArgs.Empty);
			return true;
		}

		internal void Load(DocumentPath path)
		{
			this.LoadedPath = path;
			this._shifts = new List<LineShift>();
			this.DebugInfo = null;
		}

		internal void Unload()
		{
			this.LoadedPath = default(DocumentPath);
			this._shifts = null;
			this.DebugInfo = null;
		}

		internal List<ILineBreakpoint> GetBreakpoints(int line)
		{
			return DataExtensions.GetOrDefault<int, List<ILineBreakpoint>>(this._breakpoints, line);
		}

		internal void ShiftLines(int start, int delta)
		{
			List<ValueTuple<int, List<ILineBreakpoint>>> moved = new List<ValueTuple<int, List<ILineBreakpoint>>>();
			foreach (KeyValuePair<int, List<ILineBreakpoint>> keyValuePair in this._breakpoints.ToArray().Where(kvp => kvp.Key >= start))
			{
				int newLine = keyValuePair.Key;
				if (delta > 0)
					newLine += delta;
				else if (keyValuePair.Key < start - delta)
					newLine = -1;
				else
					newLine += delta;
				if (newLine != keyValuePair.Key)
				{
					foreach (ILineBreakpoint breakpoint in keyValuePair.Value)
						breakpoint.SetLine(newLine);
					this._breakpoints.Remove(keyValuePair.Key);
					if (newLine != -1)
						moved.Add(new ValueTuple<int, List<ILineBreakpoint>>(newLine, keyValuePair.Value));
				}
			}
			foreach (ValueTuple<int, List<ILineBreakpoint>> valueTuple in moved)
				this._breakpoints[valueTuple.Item1] = valueTuple.Item2;
			List<LineShift> shifts = this._shifts;
			if (shifts == null)
				return;
			if (shifts.Count > 0 && shifts[shifts.Count - 1].TryMerge(start, delta))
				return;
			shifts.Add(new LineShift(start, delta));
		}

		public void ClearBreakpoints()
		{
			this._breakpoints.Clear();
		}

		internal int ToOriginalLine(int line)
		{
			if (this._shifts == null)
				return line;
			for (int index = this._shifts.Count - 1; index >= 0; --index)
			{
				LineShift shift = this._shifts[index];
				if (line >= shift.Line)
				{
					if (shift.Delta > 0 && line < shift.Line + shift.Delta)
						return -1;
					line -= shift.Delta;
				}
			}
			return line;
		}

		internal void UpdatePath(DocumentPath path)
		{
			this.Path = path;
		}

		internal int ToCurrentLine(int line)
		{
			if (this._shifts == null)
				return line;
			foreach (LineShift shift in this._shifts)
			{
				if (line >= shift.Line)
				{
					if (shift.Delta < 0 && line < shift.Line - shift.Delta)
						return -1;
					line += shift.Delta;
				}
			}
			return line;
		}

		public void RequestRefresh()
		{
			this._binding?.RaiseChanged();
		}

		/// <summary>
		/// Runs at most once per load: it needs a shift history, no existing holder, and the
		/// debugger collecting debug info. The holder is set before the attempt, so a null session
		/// or a thrown exception leaves an empty holder and no retry until Load or Unload clears
		/// it.
		/// </summary>
		internal void LoadDebugInfo()
		{
			if (this._shifts == null || this.DebugInfo != null || !this._tracker._workspace.debugger.CollectDebugInfo)
				return;
			this.DebugInfo = new DebugInfoHolder();
			try
			{
				SourceDocument document = this._tracker._workspace.LanguageSystem.GetOrOpenSession(this.Path, PaneSlot.None);
				if (document == null)
					return;
				this.DebugInfo.Info = TokenizationBuilder.BuildTokenizedDocument(document);
			}
			catch
			{
			}
		}

		internal class DebugInfoHolder
		{
			public Folding.DocumentData Info;
		}

		/// <summary>
		/// One edit's line-count change: Delta lines added (positive) or removed (negative) at
		/// Line.
		/// </summary>
		class LineShift
		{
			public readonly int Line;
			int _delta;

			public int Delta
			{
				get
				{
					return this._delta;
				}
				private set
				{
					this._delta = value;
				}
			}

			public LineShift(int line, int delta)
			{
				this.Line = line;
				this.Delta = delta;
			}

			/// <summary>
			/// An insertion absorbs a follow-up edit that starts anywhere inside or just after its
			/// inserted block and deletes no line beyond it. A deletion only absorbs a further
			/// deletion that starts on the same line. Otherwise the shift history would no longer
			/// map lines correctly.
			/// </summary>
			public bool TryMerge(int start, int delta)
			{
				if (this.Delta > 0)
				{
					if (start < this.Line || start > this.Line + this.Delta || start - delta > this.Line + this.Delta)
						return false;
				}
				else if (start != this.Line || delta > 0)
					return false;
				this.Delta += delta;
				return true;
			}

			public override string ToString()
			{
				return string.Format("Line {0}: Delta {1}", Line, Delta);
			}
		}
	}

	public class DocumentBinding : IDisposable
	{
		DocumentLineTracker _tracker;
		IProjectDocument _document;
		DocumentModel _model;
		readonly NodeOptions _options;
		/// <summary>
		/// The shared tracker entry for this document's path, fetched or created from the unsaved
		/// dictionary at construction.
		/// </summary>
		public TrackedDocument Tracked;
		readonly DocumentBreakpoints _breakpoints;

		public event EventHandler Changed;

		public IBreakpointList Breakpoints
		{
			get
			{
				return this._breakpoints;
			}
		}

		public override string ToString()
		{
			return _document.FullPath.ToString();
		}

		public DocumentBinding(DocumentLineTracker tracker, IProjectDocument document, DocumentModel model, NodeOptions options)
		{
			this._tracker = tracker;
			this._document = document;
			this._model = model;
			this._options = options;
			// Attaching the binding makes GetLine read from the live model instead of the file.
			this.Tracked = tracker.GetDocument(document.FullPath, true, false);
			this.Tracked.Binding = this;
			this._model.GetChangeNotifier().Subscribe(new TypedEventHandler<DocumentModel, DocumentChangeEventArgs>(this.OnDocumentEdited), HandlerPriority.Late);
			this._model.AddTextDocumentHandler(new EventHandler<TextDocumentEventArgs>(this.OnTextDocumentEvent));
			_document.Renamed += new TypedEventHandler<DocumentInfo2, DocumentRenamedEventArgs>(this.OnRenamed);
			// The breakpoint list is created for this path and model, and Dispose disposes it.
			this._breakpoints = tracker._workspace.workspace.BreakpointManager.CreateDocumentBreakpoints(_document.FullPath, model);
		}

		/// <summary>Takes away the line markers (breakpoints bound to the line) of a zero-based line.</summary>
		public void RemoveAt(int line)
		{
			// The list is copied because RemoveBreakpoint edits it and may delete its key; a
			// missing document or line yields an empty loop.
			foreach (var breakpoint in this.Tracked?.GetBreakpoints(line)?.ToArray() ?? Array.Empty<ILineBreakpoint>())
				this.Tracked.RemoveBreakpoint(breakpoint);
		}

		void OnTextDocumentEvent(object sender, TextDocumentEventArgs e)
		{
			// The text buffer tells of no reload as such: the debug info is built at the first
			// event of the document that is not an edit (LoadDebugInfo runs once per load).
			if (!(e is TextChangeEventArgs))
				this.Tracked.LoadDebugInfo();
		}

		/// <summary>
		/// Turns an edit into a line shift; edits that leave the line count unchanged are ignored.
		/// </summary>
		void OnDocumentEdited(DocumentModel sender, DocumentChangeEventArgs e)
		{
			TextEditEventArgs edit = e;
			int startLine = edit.Edit.OldRange.Bounds.InclusiveStart.Line;
			int oldEndLine = edit.Edit.OldRange.Bounds.ExclusiveEnd.Line;
			int newEndLine = edit.Edit.GetNewEnd().Line;
			if (oldEndLine == newEndLine)
				return;
			int delta = newEndLine - oldEndLine;
			var lineText = sender.GetLine(startLine).Text ?? "";
			if (!string.IsNullOrWhiteSpace(lineText.Substring(0, Math.Min(lineText.Length, Math.Max(0, edit.Edit.OldRange.Bounds.InclusiveStart.CharOffset)))))
				startLine++;
			this.Tracked.ShiftLines(startLine, delta);
		}

		void OnRenamed(DocumentInfo2 sender, DocumentRenamedEventArgs e)
		{
			TrackedDocument document;
			// Re-keys the unsaved entry only when the old path still holds this binding's
			// document, then updates that document's path.
			if (this._tracker._unsaved.TryGetValue(e.OldPath, out document) && document == Tracked)
			{
				this._tracker._unsaved.Remove(e.OldPath);
				this._tracker._unsaved[e.NewPath] = document;
				document.UpdatePath(e.NewPath);
			}
		}

		/// <summary>
		/// Undoes the constructor's subscriptions and detaches from the tracked document so it
		/// falls back to file text. It then drops the entry when it still belongs to this binding
		/// and CanRelease allows it.
		/// </summary>
		public void Dispose()
		{
			this._model.GetChangeNotifier().Unsubscribe(new TypedEventHandler<DocumentModel, DocumentChangeEventArgs>(this.OnDocumentEdited));
			this._model.RemoveTextDocumentHandler(new EventHandler<TextDocumentEventArgs>(this.OnTextDocumentEvent));
			((IDisposable) this._breakpoints).Dispose();
			_document.Renamed -= new TypedEventHandler<DocumentInfo2, DocumentRenamedEventArgs>(this.OnRenamed);
			this.Tracked.Binding = null;
			TrackedDocument document;
			if (this._tracker._unsaved.TryGetValue(_document.FullPath, out document) && document == Tracked && this.Tracked.CanRelease)
				this._tracker._unsaved.Remove(_document.FullPath);
		}

		public void RaiseChanged()
		{
			this.Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Lazily yields model lines from startLine to the end, stopping early at a line without
		/// text; GetLine takes only the first.
		/// </summary>
		public IEnumerable<string> GetLineTexts(int startLine)
		{
			for (int line = startLine; line < this._model.LineCount(); line++)
			{
				string text = this._model.GetLine(line).Text;
				if (text == null)
					yield break;
				yield return text;
			}
		}

		public CodedTracepoint GetBreakpoint(int line)
		{
			return this._breakpoints?.FindTracepoint(line);
		}

		public void AddBreakpoint(SemanticOutline2 outline)
		{
			this._breakpoints?.AddBreakpoint(outline);
		}

		internal void ToggleTracepointOnLine2(int line)
		{
			// The options are the editor document when it hosts tracepoints itself.
			(this._options as ITracepointHost)?.ToggleTracepointOnLine(line);
		}
	}

	/// <summary>
	/// Implemented by the breakpoints a TrackedDocument files by line; ShiftLines calls SetLine
	/// with the new line, or with -1 when the line was deleted.
	/// </summary>
	internal interface ILineBreakpoint
	{
		int Line { get; }

		void SetLine(int line);
	}
}
