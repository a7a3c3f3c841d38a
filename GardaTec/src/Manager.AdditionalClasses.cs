/*
 * These nested helpers connect a halted debug process to the editor. Watch collections load their
 * values lazily. A per-target session owns the recorder and answers debugger callbacks. Per-thread
 * stack lists turn frames into line markers and handle frame selection and navigation. Command
 * targets serve source documents, disassembly views and the debugger toolbar. ThreadStackSession
 * keeps one StackFrameList per thread and tracks which one is current. On each change it bumps a
 * version, pushes it to the process and reports to the manager through NotifyWatchRefresh. Watch
 * collections listen to the manager's WatchesRefreshRequested event and mark themselves stale.
 * Several types read and write shared manager fields such as _ActiveProject, _Session,
 * _TargetSession, _StackSession and _FrameActivationCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Debugging;
using Dravidor.Core.Tools;
using Dravidor.Core.Tasks;
using Dravidor.ObjectSystem;
using Dravidor.IDE.Framework.Debugging;

public partial class DebugSessionManager
{
	/// <summary>
	/// Lazily loads its values on first read after an invalidation. A refresh request marks the
	/// collection stale, and a load completion raises ValuesChanged without invalidating, so
	/// readers pick up the result without starting a new load.
	/// </summary>
	private class WatchCollection : NotifyPropertyChangedImpl, IExpressionSource
	{
		/// <summary>
		/// Protected so AutoWatchCollection can reach the manager's active project, the last source
		/// location and the view options when it builds its own source.
		/// </summary>
		protected DebugSessionManager Manager;
		private ExpressionOptions _Options;
		private string _Title;
		/// <summary>
		/// The most recently started load. Values hands out its Result only once it has completed,
		/// and each reload replaces it.
		/// </summary>
		private IDeferredResult<DebugValue[]> _LoadingTask;
		private IVisibilityListener _VisibilityListener;
		/// <summary>
		/// Starts true, so the first read of Values starts a load without any refresh request being
		/// needed.
		/// </summary>
		private bool _Invalidated = true;

		public IRunningTask LoadingTask => _LoadingTask;

		public WatchCollection(DebugSessionManager manager, ExpressionOptions options, string title)
		{
			Manager = manager;
			_Options = options;
			_Title = title;
			// Every refresh request the manager raises reaches this collection through
			// OnWatchesRefreshRequested.
			Manager.WatchesRefreshRequested += OnWatchesRefreshRequested;
		}

		private void OnWatchesRefreshRequested(object sender, DisassemblyStateArgs.RefreshRequested e)
		{
			// The event arguments are not inspected, so every refresh request invalidates,
			// whatever flag the arguments carry.
			RaiseChanged(true);
		}

		/// <summary>
		/// With invalidate true, the next Values read starts a new load. With false, listeners are
		/// only told to re-read, which is how a finished load is published.
		/// </summary>
		protected virtual void RaiseChanged(bool invalidate)
		{
			if (invalidate)
				_Invalidated = true;
			ValuesChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// The base version returns the options given to the constructor. A null result means there
		/// is nothing to load, and Values then returns null.
		/// </summary>
		protected virtual ExpressionOptions CreateSource()
		{
			return _Options;
		}

		public DebugValue[] Values
		{
			get
			{
				if (_Invalidated)
				{
					// The flag is cleared before loading so reads during the load do not start
					// another one. A null source leaves it cleared, so no reload is tried until
					// the next invalidation.
					_Invalidated = false;
					var options = CreateSource();
					if (options == null)
						return null;
					// The callback runs OnValuesLoaded when the load finishes. It raises
					// ValuesChanged without invalidating, so the next read returns the finished
					// Result instead of starting another load.
					_LoadingTask = AsyncExtensions.WithCallback(Manager.LoadWatchValues(options), new Action<DebugValue[]>(OnValuesLoaded));
					// Raised on every new load, so bindings to LoadingTask follow the replaced
					// task.
					OnPropertyChanged("LoadingTask");
				}
				// Returns null until the load finishes.
				return _LoadingTask?.IsCompleted == true ? _LoadingTask.Result : null;
			}
		}

		public string Title => _Title;

		public IVisibilityListener VisibilityListener
		{
			get
			{
				return _VisibilityListener;
			}
			set
			{
				_VisibilityListener = value;
			}
		}

		/// <summary>
		/// This collection never reports a parent host.
		/// </summary>
		public ExtensionHost Parent => null;

		public event EventHandler ValuesChanged;

		/// <summary>
		/// The loaded array is not used here. Values reads it from _LoadingTask.Result once
		/// IsCompleted is true.
		/// </summary>
		private void OnValuesLoaded(DebugValue[] values)
		{
			RaiseChanged(false);
		}
	}

	/// <summary>
	/// The expressions come from the active snapshot view when there is one; otherwise from the
	/// last source location recorded by navigation.
	/// </summary>
	private class AutoWatchCollection : WatchCollection, IAutoWatchCollection
	{
		/// <summary>
		/// Sorted names from the last snapshot. It is null when there is no snapshot source, so the
		/// next UpdateNames always counts the names as changed.
		/// </summary>
		private string[] _Names;

		/// <summary>
		/// The base options are null, but this class overrides CreateSource, so the base value is
		/// never used.
		/// </summary>
		public AutoWatchCollection(DebugSessionManager manager)
			: base(manager, null, "Auto-Watch")
		{
		}

		public event EventHandler WatchesChanged;

		/// <summary>
		/// WatchesChanged follows ValuesChanged on every change, both invalidating and notify-only,
		/// so subscribers to either event see the same moments.
		/// </summary>
		protected override void RaiseChanged(bool invalidate)
		{
			base.RaiseChanged(invalidate);
			WatchesChanged?.Invoke(this, EventArgs.Empty);
		}

		protected override ExpressionOptions CreateSource()
		{
			// If any step of the cast chain fails (no active document, not a ProjectDocument, or
			// no snapshot source), source is null and the location path below is used.
			var source = (Manager._ActiveProject.activeDocument.GetValue() as ProjectDocument)?.VirtualDocument as ISnapshotSource;
			if (source != null)
			{
				string[] names = CollectNames(source.Snapshot);
				// The stored names are replaced only when the set differs; sorting in CollectNames
				// makes this comparison independent of order.
				if (_Names == null || !names.SequenceEqual(_Names))
					_Names = names;
				// A new NamedExpressions is built on every call, even when the names match the
				// stored ones.
				return new ExpressionOptions.NamedExpressions(names);
			}
			// Cleared so that a later UpdateNames with any snapshot is treated as a change.
			_Names = null;
			// Uses the path and coordinates that the last source navigation stored through
			// SetLastSourceLocation.
			return Manager._ActiveProject.LanguageSystem.GetNodeAt(Manager._LastSourcePath, Manager._LastSourceCoordinates);
		}

		/// <summary>
		/// Calling CreateSource here can also update _Names. On the location path the cast fails
		/// and Requests is null.
		/// </summary>
		public WatchExpressionRequest[] Requests => (CreateSource() as ExpressionOptions.NamedExpressions)?.Requests;

		private string[] CollectNames(ExecutionState state)
		{
			// Sorting uses the default string comparer. For example, references {"b","a"} and
			// {"a","b"} both become ["a","b"] and compare equal in SequenceEqual.
			return state.GetReferencedNames(Manager.DisassemblyViewOptions.Value.RegisterSearchDistance).OrderBy(n => n).ToArray();
		}

		/// <summary>
		/// The collection is invalidated only when the referenced names actually change, which
		/// avoids reloads on every snapshot.
		/// </summary>
		internal void UpdateNames(ExecutionState state)
		{
			// For example, stored ["a","b"] and new ["a","b","c"] differ, so the names are
			// replaced and a reload is forced. Identical arrays cause no event at all.
			string[] names = CollectNames(state);
			if (_Names == null || !names.SequenceEqual(_Names))
			{
				_Names = names;
				RaiseChanged(true);
			}
		}
	}

	/// <summary>
	/// Owns the recorder for one stopped target. Events queued through handlers are removed from
	/// the recorder when this session is disposed.
	/// </summary>
	private class DebugTargetSession : IDisposable
	{
		private readonly DebugSessionManager _Manager;
		/// <summary>
		/// The stopped process this session belongs to. Stack frames compare it through OwnsTarget
		/// before recording register changes.
		/// </summary>
		public readonly DebugProcess target;
		/// <summary>
		/// Built from the process and the manager session's last resume kind, which is null when
		/// there is no session. It is also reused by EnsureRecorder.
		/// </summary>
		public readonly ResumeTraceEvent locationProvider;
		private IDebuggerSession _Recorder;
		/// <summary>
		/// Created on the first queued item. While nothing is queued it stays null, so Dispose
		/// passes null to RemoveWatches.
		/// </summary>
		private List<ItemsWithDuration> _PendingEvents;

		public IDebuggerSession Recorder => _Recorder;

		public DebugTargetSession(DebugSessionManager manager, DebugProcess process)
		{
			_Manager = manager;
			locationProvider = new ResumeTraceEvent(process, manager._Session?.LastResumeKind);
			// The recorder may be null here when no recording is active; EnsureRecorder obtains it
			// later when recording starts.
			_Recorder = manager.SessionController.GetSelectionFor(locationProvider, process);
			target = process;
			// Only processes that implement IResultSink report released results. Each release
			// removes the matching breakpoint entry from the recorder.
			if (process is IResultSink sink)
				sink.SubscribeResultReleased(OnResultReleased);
		}

		/// <summary>
		/// Asks the controller again only while no recorder is held, so repeated calls are
		/// harmless.
		/// </summary>
		internal void EnsureRecorder()
		{
			if (_Recorder == null)
				_Recorder = _Manager.SessionController.GetSelectionFor(locationProvider, target);
		}

		/// <summary>
		/// Null batches are dropped, so Apply can pass its optional argument through unchanged.
		/// </summary>
		private void AddPendingEvent(ItemsWithDuration items)
		{
			if (items == null)
				return;
			if (_PendingEvents == null)
				_PendingEvents = new List<ItemsWithDuration>();
			_PendingEvents.Add(items);
		}

		public void Dispose()
		{
			// A recorder failure is logged so that the recorder is still disposed.
			try
			{
				// Queued items are handed to the recorder before the recorder itself is disposed.
				_Recorder?.RemoveWatches(_PendingEvents?.ToArray());
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(_Manager, ex, "failed to record debug event");
			}
			DisposeHelper.Dispose(ref _Recorder);
		}

		/// <summary>
		/// Each call makes a new handler bound to this session and its target.
		/// </summary>
		internal ISessionManager CreateCallbacks()
		{
			return new DebugExecutionHandler(this, target);
		}

		/// <summary>
		/// The path table assigns indices while CreateMethodInfo runs. The registry then rebases
		/// locations through the same table, so each index maps back to the path it stood for.
		/// </summary>
		internal DebugInfo.DebugMethodInfo BuildSheet(DocumentRegistryBase registry)
		{
			var paths = new DocumentPathTable();
			var info = DebugInfo.CreateMethodInfo(target, paths.GetPathIndex, null);
			registry.RebaseLocations(info, paths);
			return info;
		}

		/// <summary>
		/// Nothing happens while no recorder is held.
		/// </summary>
		private void OnResultReleased(IResultSink sender, IResultPayload payload)
		{
			_Recorder?.RemoveBreakpoint(payload);
		}

		private class DebugExecutionHandler : ISessionManager
		{
			private DebugSessionManager _Manager;
			private DebugTargetSession _Owner;
			private readonly DebugProcess _Process;

			public DebugExecutionHandler(DebugTargetSession owner, DebugProcess process)
			{
				_Manager = owner._Manager;
				_Owner = owner;
				_Process = process;
			}

			public DebugProcess Session => _Process;

			/// <summary>
			/// This is null while the owner holds no recorder.
			/// </summary>
			public DebugEventArgs Settings => _Owner._Recorder?.Target;

			/// <summary>
			/// Maps the frame's code block to the language node at the start of that line, column
			/// 0. It returns null when the frame has no block or the location is invalid.
			/// </summary>
			public ExpressionOptions ResolveByKey(IStackFrame frame)
			{
				DebuggerSourceLocation? location = frame.Source.Block?.Location;
				if (location.HasValue)
				{
					var loc = location.Value;
					if (loc.IsValid)
						return _Manager._ActiveProject.LanguageSystem.GetNodeAt(loc.File, new SourceCoordinates(loc.ZeroBasedLine, 0));
				}
				return null;
			}

			/// <summary>
			/// If the preset has an editor, it first exports into the preset so that Expressions is
			/// current. Only present entries become requests, each with its name and preprocessed
			/// value. Null Expressions still yields a NamedExpressions, with null requests.
			/// </summary>
			public ExpressionOptions ResolveByName(string name)
			{
				var preset = _Manager.expressionCache.FindPreset(name);
				if (preset == null)
					return null;
				preset.GetEditor()?.ExportToSheet(preset);
				WatchExpressionRequest[] requests = preset.Expressions?
					.Where(n => n.IsPresent)
					.ArraySelect(n => new WatchExpressionRequest(n.Name, n.PreprocessedValue));
				return new ExpressionOptions.NamedExpressions(requests);
			}

			public IDeferredResult<DebugValue[]> QueryResults(IFrameSelector frame, ExpressionOptions options)
			{
				// The query always uses the manager's current session, together with the frame
				// selector it is given.
				return _Manager.LoadExpressionValues(options, _Manager._Session, frame);
			}

			/// <summary>
			/// Queued items are kept first. A restart takes priority over a resume, and with
			/// neither the handler is dropped and control returns to the normal target.
			/// </summary>
			public void Apply(EventReleaseRequest request, ItemsWithDuration items = null)
			{
				if (items != null)
					_Owner.AddPendingEvent(items);
				if (request.RestartTarget)
				{
					_Manager.RestartSession();
					return;
				}
				if (request.Kind.HasValue)
				{
					_Manager.ResumeSession(request.Kind.Value, request.IsDisassembly);
					return;
				}
				// This branch is reached with neither a restart nor a resume kind. The manager's
				// active handler is disposed, and the active process is then re-evaluated.
				DisposeHelper.Dispose(ref _Manager._ActiveHandler);
				_Manager.UpdateActiveProcess();
			}

			public void Reset()
			{
				// Does nothing when the manager has no session.
				_Manager._Session?.Invalidate();
			}
		}

		/// <summary>
		/// The dictionary and the list are kept in step, so _Paths[i] is the path whose index is i
		/// + 1.
		/// </summary>
		private class DocumentPathTable : IPathResolver
		{
			private readonly Dictionary<DocumentPath, int> _Indices = new Dictionary<DocumentPath, int>();
			private readonly List<DocumentPath> _Paths = new List<DocumentPath>();

			/// <summary>
			/// Indices are 1-based so 0 can stand for an invalid path; for example the first valid
			/// path gets 1 and GetPath(1) reads _Paths[0]. Repeated paths reuse their index.
			/// </summary>
			internal int GetPathIndex(DocumentPath path, string name)
			{
				if (!path.IsValid)
					return 0;
				if (_Indices.TryGetValue(path, out int index))
					return index;
				_Paths.Add(path);
				index = _Paths.Count;
				_Indices[path] = index;
				return index;
			}

			/// <summary>
			/// The reverse of GetPathIndex: index n reads _Paths[n - 1].
			/// </summary>
			public DocumentPath ResolvePath(int index)
			{
				return _Paths.TryGet(index - 1);
			}
		}
	}

	/// <summary>
	/// Holds one thread's call stack as StackFrameItems with line markers, tracks the selected
	/// frame, and rebuilds itself from the thread's FramesChanged events.
	/// </summary>
	private class StackFrameList : NotifyPropertyChangedImpl, IDisposable, IThreadStack, ICallStackSource
	{
		public readonly DebugThread SourceThread;
		private readonly BreakpointLocations _Locator;
		private readonly DebugSessionManager _Manager;
		public readonly ThreadStackSession Session;
		/// <summary>
		/// Per-frame flags, pushed to the thread as a whole array whenever a flag is newly set.
		/// </summary>
		private FrameFlags[] _FrameFlags;
		/// <summary>
		/// Stamped by ThreadStackSession.UpdateThreads. A stale stamp marks a thread that is gone.
		/// </summary>
		internal int Generation;
		/// <summary>
		/// The thread Revision seen last. CheckFrameCount compares against it.
		/// </summary>
		private int _FrameCount;
		/// <summary>
		/// Starts at 0, so the top frame counts as selected until another frame is activated.
		/// </summary>
		private int _CurrentIndex;
		/// <summary>
		/// Set by SelectTopFrame when no frames exist yet. It is consumed by the next ReplaceFrames
		/// that brings items.
		/// </summary>
		private bool _SelectTopWhenLoaded;
		private StackFrameFlags _Flags;
		private List<StackFrameItem> _Items = new List<StackFrameItem>();

		/// <summary>
		/// The array grows to cover both the index and the item count. The thread is notified only
		/// when flags were added, not when they were only removed.
		/// </summary>
		private void SetFrameFlags(int index, FrameFlags flags)
		{
			if (index < 0)
				return;
			// For example, index 5 with 3 items resizes to length 6. Resizing a null array creates
			// one. The result can be shorter than before when both bounds are smaller.
			Array.Resize(ref _FrameFlags, Math.Max(index + 1, _Items.Count));
			// For example, old flags A and new flags A|B give added = B, so the thread is
			// notified. New flags of none give added = 0, so the array changes silently.
			var added = flags & ~_FrameFlags[index];
			_FrameFlags[index] = flags;
			if (added != 0)
				SourceThread.SetFrameFlags(_FrameFlags);
		}

		private void MakeCurrent()
		{
			// The Session setter refreshes the line states of both the old and the new current
			// stack.
			Session.CurrentStack = this;
		}

		public event EventHandler CurrentFrameChanged;
		public event EventHandler<StackRefreshEventArgs> RefreshRequested;

		private void RaiseCurrentFrameChanged()
		{
			CurrentFrameChanged?.Invoke(this, EventArgs.Empty);
		}

		public int CurrentIndex => _CurrentIndex;

		/// <summary>
		/// A fresh copy on each read, so callers can hold it while the list is rebuilt.
		/// </summary>
		public DebugFrame[] Items => _Items.ToArray();

		/// <summary>
		/// If no frames are loaded yet, the top frame is activated once they arrive via
		/// ReplaceFrames.
		/// </summary>
		public void SelectTopFrame()
		{
			DebugFrame frame = CurrentItem ?? Items?.FirstOrDefault();
			if (frame != null)
			{
				frame.Activate(FrameActivationKind.Automatic);
				return;
			}
			_SelectTopWhenLoaded = true;
			// The pending flag is honored whenever frames next arrive in ReplaceFrames.
			SourceThread.RequestRefresh();
		}

		/// <summary>
		/// TryGet covers an empty list or an index beyond the loaded frames.
		/// </summary>
		public IResultProvider CurrentSource => _Items?.TryGet(_CurrentIndex)?.ResultProvider;

		public DebugFrame CurrentItem => _Items?.TryGet(_CurrentIndex);

		internal IFrameSelector CurrentLocation => _Items?.TryGet(_CurrentIndex)?.Info.Selector;

		public IThreadRegisters Thread => SourceThread.Registers;

		public IResolutionResult Memory => SourceThread.Resolution;

		public StackFrameFlags Flags
		{
			get
			{
				return _Flags;
			}
			set
			{
				// Only a newly added IncludeArguments flag triggers a frame reload.
				var added = value & ~_Flags;
				_Flags = value;
				if (added.HasFlag(StackFrameFlags.IncludeArguments))
					SourceThread.RequestRefresh();
			}
		}

		public StackFrameList(DebugThread thread, BreakpointLocations locator, DebugSessionManager manager, ThreadStackSession session)
		{
			SourceThread = thread;
			// Thread status changes become an AdvancedInfo property change and a ThreadInfo
			// refresh request.
			SourceThread.StatusChanged += new EventHandler(OnThreadInfoChanged);
			_Locator = locator;
			_Manager = manager;
			Session = session;
			// Baseline for CheckFrameCount, so the first check reports only a real change.
			_FrameCount = thread.Revision;
			thread.FramesChanged += new EventHandler<ChildrenEventArgs<IStackFrame>>(OnFramesChanged);
			// Initial load with startIndex 0. A thread without frames yields an empty list.
			ReplaceFrames(SourceThread.StackFrames ?? Array.Empty<IStackFrame>(), 0);
		}

		private void OnThreadInfoChanged(object sender, EventArgs e)
		{
			OnPropertyChanged("AdvancedInfo");
			RefreshRequested?.Invoke(this, new StackRefreshEventArgs(StackRefreshKind.ThreadInfo));
		}

		/// <summary>
		/// Frames from startIndex onward are replaced and the earlier ones kept. The source line is
		/// mapped to the current document line before the marker is created, and missing documents
		/// give -1 so the stored line becomes 0.
		/// </summary>
		private void ReplaceFrames(IStackFrame[] frames, int startIndex)
		{
			// Each dropped item is disposed, which unhooks its frame handler and removes its
			// marker, before it is removed from the list.
			if (startIndex < _Items.Count)
			{
				for (int i = startIndex; i < _Items.Count; i++)
					_Items[i].Dispose();
				_Items.RemoveRange(startIndex, _Items.Count - startIndex);
			}

			for (int i = 0; frames != null && i < frames.Length; i++)
			{
				var info = frames[i].Source;
				LineExecutionMarker marker = null;
				var block = info.Block;
				if (block != null)
				{
					var location = block.Location;
					// The tracked document maps the debugger's zero-based line to its current
					// line. The result plus one builds the adjusted location.
					int line = _Locator.GetDocument(location.File, true, true)?.ToCurrentLine(location.ZeroBasedLine) ?? -1;
					var adjusted = new DebuggerSourceLocation(location.File, line + 1);
					marker = CreateMarker(adjusted, GetLineState(i), ((AddressInfo)block).GetAddress());
				}
				// The item index is the frame's position in the whole stack (startIndex + i), not
				// its position in this batch.
				_Items.Add(new StackFrameItem(frames[i], this, startIndex + i, marker));
			}

			// A pending top-frame selection is served once, and its failure is ignored. Otherwise
			// listeners are told only when the replaced range covers the current frame.
			if (_SelectTopWhenLoaded && _Items.Count > 0)
			{
				_SelectTopWhenLoaded = false;
				try
				{
					_Items[0].Activate(FrameActivationKind.Automatic);
				}
				catch
				{
				}
			}
			else if (startIndex <= _CurrentIndex)
				RaiseCurrentFrameChanged();

			// All items are restyled after any replacement. Then stack listeners get a Frames
			// refresh, and call-stack listeners too if the Frames notification flag is set.
			RefreshStates();
			RefreshRequested?.Invoke(this, new StackRefreshEventArgs(StackRefreshKind.Frames));
			if ((_NotificationFlags & CallStackNotificationFlags.Frames) != 0)
				CallStackChanged?.Invoke(this, new CallStackChangedEventArgs(CallStackNotificationFlags.Frames));
		}

		/// <summary>
		/// Defaults to Frames, so call-stack listeners are notified until a caller changes the
		/// flags.
		/// </summary>
		CallStackNotificationFlags _NotificationFlags = CallStackNotificationFlags.Frames;
		event EventHandler<CallStackChangedEventArgs> CallStackChanged;

		public DebugFrame[] GetFrames() => Items;
		public void AddChangedHandler(EventHandler<CallStackChangedEventArgs> handler) => CallStackChanged += handler;
		public CallStackNotificationFlags GetNotificationFlags() => _NotificationFlags;
		public void SetNotificationFlags(CallStackNotificationFlags flags) => _NotificationFlags = flags;

		public void RefreshStates()
		{
			// Only the item at _CurrentIndex is passed as selected.
			for (int i = 0; i < _Items.Count; i++)
				_Items[i].UpdateState(GetLineState(i), i == _CurrentIndex);
		}

		/// <summary>
		/// True when the owning session's current stack is this very instance.
		/// </summary>
		private bool IsCurrentThread => Session.CurrentStack == this;

		public StatusReport Registers => SourceThread?.Status;

		/// <summary>
		/// In the current thread the selected top frame is the statement itself (historical,
		/// replayed or live); other selected frames are SelectedFrame, unselected ones
		/// InactiveFrame. In other threads only frame 0 counts as the statement.
		/// </summary>
		private ObservableLineExecutionState GetLineState(int index)
		{
			bool isCurrentThread = IsCurrentThread;
			bool isSelected = _CurrentIndex == index;
			if (isCurrentThread)
			{
				if (!isSelected)
					return ObservableLineExecutionState.InactiveFrame;
				if (index == 0)
				{
					if (Session.Evaluator != null)
						return ObservableLineExecutionState.HistoricalStatement;
					if (Session.ReplaySource != null)
						return ObservableLineExecutionState.ReplayedStatement;
					return ObservableLineExecutionState.CurrentStatement;
				}
				return ObservableLineExecutionState.SelectedFrame;
			}
			if (index != 0)
				return ObservableLineExecutionState.OtherThreadFrame;
			return ObservableLineExecutionState.OtherThreadStatement;
		}

		private void OnFramesChanged(object sender, ChildrenEventArgs<IStackFrame> e)
		{
			ReplaceFrames(e.Items, e.StartIndex);
			// Raised after the items are rebuilt and restyled, so bindings read the new frames.
			OnPropertyChanged("Frames");
		}

		public void Dispose()
		{
			// New delegates over the same method and target compare equal, so these unsubscribe
			// the handlers added in the constructor.
			SourceThread.FramesChanged -= new EventHandler<ChildrenEventArgs<IStackFrame>>(OnFramesChanged);
			SourceThread.StatusChanged -= new EventHandler(OnThreadInfoChanged);
			DisposeHelper.DisposeAll(_Items);
		}

		public void ApplyOptionalSets(MainWorkspace workspace, bool noActivate)
		{
			// Re-navigates to the selected frame without changing the selection.
			_Items.TryGet(_CurrentIndex)?.Navigate(FrameActivationKind.Automatic, noActivate);
		}

		/// <summary>
		/// Returns null only when there is neither a valid location nor an address. The document
		/// may be null, and the marker tolerates that.
		/// </summary>
		private LineExecutionMarker CreateMarker(DebuggerSourceLocation location, ObservableLineExecutionState state, ulong? address)
		{
			if (!location.IsValid && !address.HasValue)
				return null;
			var marker = new LineExecutionMarker(_Locator.GetDocument(location.File, true, true), location.ZeroBasedLine, state);
			if (address.HasValue)
				marker.Attach(_Locator.Registry, address.Value);
			return marker;
		}

		/// <summary>
		/// Fires a FrameCount refresh only when Revision differs from the value seen last, and then
		/// stores the new value.
		/// </summary>
		public void CheckFrameCount()
		{
			int count = SourceThread.Revision;
			if (count != _FrameCount)
			{
				_FrameCount = count;
				RefreshRequested?.Invoke(this, new StackRefreshEventArgs(StackRefreshKind.FrameCount));
			}
		}

		/// <summary>
		/// Wraps one IStackFrame with its marker and index. It computes display text, reacts to
		/// frame changes, and performs activation and navigation.
		/// </summary>
		private class StackFrameItem : NotifyPropertyChangedImpl, IDisposable, DebugFrame
		{
			public readonly FrameInfo Info;
			private readonly IStackFrame _Frame;
			public readonly StackFrameList ParentList;
			/// <summary>
			/// Position in the parent list. It drives selection, flags and the summaries.
			/// </summary>
			private readonly int _Index;
			private readonly LineExecutionMarker _Marker;
			private ObservableLineExecutionState _SelectionState;
			private FrameFlags _Flags;

			public bool IsSameFrame(DebugFrame other)
			{
				// Identity is the parent list plus the index, so a frame rebuilt at the same
				// position compares as the same frame.
				var item = other as StackFrameItem;
				return item != null && item.ParentList == ParentList && item._Index == _Index;
			}

			public string DisplayName
			{
				get
				{
					if (Info.FunctionName == null)
						return "???";
					string name = Info.FunctionName;
					// Treated as false when the preferences or their value are missing.
					if (ParentList._Manager._CallStackPreferences?.Value?.TrimTemplateSpecializations ?? false)
						name = NameCleaner.StripTypeArguments(name);
					string args = Info.Arguments;
					// With arguments, any argument list in the name is stripped and the frame's
					// own arguments are appended in parentheses. Without them, the name is
					// returned as is.
					if (args != null && args.Length > 0)
						return NameCleaner.StripArgumentList(name) + "(" + args + ")";
					return name;
				}
			}

			public string SizeText
			{
				get
				{
					// Null when the frame has no details, extent or size.
					int? size = _Frame.Details?.Extent?.Size;
					if (size.HasValue)
						return Pluralizer.FormatSize(size.Value, true);
					return null;
				}
			}

			public string AccumulatedSizeText
			{
				get
				{
					// Uses the frame's stack offset rather than its extent.
					int? size = _Frame.StackOffset;
					if (size.HasValue)
						return Pluralizer.FormatSize(size.Value, true);
					return null;
				}
			}

			public string RangeText
			{
				get
				{
					var extent = _Frame.Details?.Extent;
					ulong? start = extent?.Start;
					if (start.HasValue)
					{
						ulong? end = extent?.End;
						if (end.HasValue)
							return string.Format("0x{0:X8} .. 0x{1:X8}", start.Value, end.Value);
					}
					return null;
				}
			}

			public string LanguageID => Info.Language;

			/// <summary>
			/// A frame without a code block reports the default location.
			/// </summary>
			public DebuggerSourceLocation SourceLocation => Info.Block?.Location ?? default(DebuggerSourceLocation);

			public FrameInfo GetInfo()
			{
				return Info;
			}

			public ObservableLineExecutionState SelectionState
			{
				get
				{
					return _SelectionState;
				}
				private set
				{
					_SelectionState = value;
					// The notification is raised even when the value does not change.
					OnPropertyChanged("SelectionState");
				}
			}

			public FrameFlags Flags
			{
				get
				{
					return _Flags;
				}
				set
				{
					_Flags = value;
					// Keeps the parent's per-frame array in step, which may notify the thread.
					ParentList.SetFrameFlags(_Index, value);
				}
			}

			public IFrameDetails Details => _Frame.Details;

			public IResultProvider ResultProvider => _Frame as IResultProvider;

			public event EventHandler RegistersChanged;

			/// <summary>
			/// Makes this thread current first, then moves the selection, restyling the old and new
			/// frames before notifying, and navigates even when the frame was already selected.
			/// </summary>
			public void Activate(FrameActivationKind kind = FrameActivationKind.Automatic)
			{
				ParentList.MakeCurrent();
				if (_Index != ParentList._CurrentIndex)
				{
					// The previous item is restyled first, with selected false, so that two frames
					// never both show as selected.
					int previous = ParentList._CurrentIndex;
					ParentList._CurrentIndex = _Index;
					ParentList._Items.TryGet(previous)?.UpdateState(ParentList.GetLineState(previous), false);
					UpdateState(ParentList.GetLineState(_Index), true);
					ParentList.RaiseCurrentFrameChanged();
				}
				// Runs even when the frame is already selected, so activating it again re-shows
				// its location.
				Navigate(kind, false);
			}

			public override string ToString()
			{
				return string.Format("T={0}, #{1}", ParentList.Thread.GetId(), Info.Level);
			}

			public StackFrameItem(IStackFrame frame, StackFrameList list, int index, LineExecutionMarker marker)
			{
				Info = frame.Source;
				_Frame = frame;
				ParentList = list;
				_Index = index;
				_Marker = marker;
				// Unhooked in Dispose. ReplaceFrames disposes replaced items, so stale frames stop
				// raising events.
				_Frame.Changed += new EventHandler<FrameChangedArgs>(OnFrameChanged);
			}

			private void OnFrameChanged(object sender, FrameChangedArgs e)
			{
				// Size and range texts are refreshed on every frame change. Register-related work
				// runs only when the Registers bit is set.
				OnPropertyChanged("SizeText");
				OnPropertyChanged("AccumulatedSizeText");
				OnPropertyChanged("RangeText");
				if ((e.Changes & FrameChangeKind.Registers) != 0)
				{
					OnPropertyChanged("CPURegisters");
					var manager = ParentList._Manager;
					if (manager._TargetSession != null)
					{
						// Register changes are recorded only when the stack belongs to the stopped
						// target.
						if (manager._StackSession?.OwnsTarget(manager._TargetSession.target) ?? false)
							manager._TargetSession?.Recorder?.SetBreakpoint(ParentList.SourceThread, _Frame.Source.Level, _Frame.Details);
					}
					RegistersChanged?.Invoke(this, EventArgs.Empty);
				}
			}

			/// <summary>
			/// Markers in other threads, or unselected ones, are cleared unless highlighting
			/// inactive frames is on. Historical and replayed statements get their own annotation;
			/// other non-current frames get a frame summary when they have none.
			/// </summary>
			public void UpdateState(ObservableLineExecutionState state, bool selected)
			{
				// For example, in the current thread with the top frame selected and no evaluator
				// or replay source, state is CurrentStatement, so the marker keeps the frame's own
				// annotation, which may be null.
				var prefs = ParentList._Manager._CallStackPreferences.Value;
				if (!ParentList.IsCurrentThread && !prefs.HighlightInactiveFrames)
					_Marker?.SetState(ObservableLineExecutionState.None, null);
				else if (!prefs.HighlightInactiveFrames && !selected)
					_Marker?.SetState(ObservableLineExecutionState.None, null);
				else
				{
					AnnotationContent annotation = Info.Annotation;
					if (state == ObservableLineExecutionState.HistoricalStatement)
					{
						var evaluator = ParentList.Session.Evaluator;
						if (evaluator != null && annotation == null)
							annotation = new LocationSummary(evaluator);
					}
					else if (state == ObservableLineExecutionState.ReplayedStatement)
						annotation = ParentList.Session.ReplaySource?.GetAnnotation() ?? annotation;
					else if (state != ObservableLineExecutionState.CurrentStatement && state != ObservableLineExecutionState.SelectedFrame && annotation == null)
						annotation = new FrameSummary(this);
					_Marker?.SetState(state, annotation);
				}
				// Only a selected item exposes its state. The others report None, whatever their
				// marker shows.
				SelectionState = selected ? state : ObservableLineExecutionState.None;
			}

			public void Dispose()
			{
				_Frame.Changed -= new EventHandler<FrameChangedArgs>(OnFrameChanged);
				// Removes the marker from its document and from any address registration.
				_Marker?.Dispose();
			}

			/// <summary>
			/// An explicit source or disassembly kind decides the view; automatic activation
			/// follows RefreshPending. The first activation in a session can additionally open
			/// disassembly when ShowDisassemblyOnFirstStop is set.
			/// </summary>
			public void Navigate(FrameActivationKind kind, bool noActivate)
			{
				var workspace = ParentList._Manager._ActiveProject;
				bool showDisassembly;
				if (kind == FrameActivationKind.Source)
					showDisassembly = false;
				else if (kind == FrameActivationKind.Disassembly)
					showDisassembly = true;
				else
					showDisassembly = workspace.debugger.RefreshPending;

				if (workspace.workspace.ShowDisassemblyOnFirstStop)
				{
					var manager = ParentList._Manager;
					// Postfix increment: only the call that finds the counter at 0 opens
					// disassembly. Every Navigate while the option is on still increments it, and
					// navigation then continues.
					if (manager._FrameActivationCount++ == 0)
					{
						var firstBlock = Info.Block;
						if (firstBlock != null)
							workspace.Documents?.Pipeline?.ShowDisassembly(new AddressExpression.AtAddress((AddressInfo)firstBlock), false);
					}
				}

				if (showDisassembly)
				{
					var block = Info.Block;
					if (block != null)
						workspace.Documents?.Pipeline?.ShowDisassembly(new AddressExpression.AtAddress((AddressInfo)block), kind == FrameActivationKind.Disassembly);
					return;
				}

				// The marker's document supplies the path and its tracked line for opening the
				// editor.
				var marker = _Marker;
				if (marker != null)
				{
					var document = marker.sourceNode;
					if (document != null)
					{
						DocumentWindow opened = null;
						// An open failure falls back to a source-location view rather than
						// aborting navigation.
						try
						{
							if (workspace.Projects.ContainsFile(document.Path))
							{
								// Recorded before opening, so the auto-watch collection can fall
								// back to this location when no snapshot view is active.
								ParentList._Manager.SetLastSourceLocation(document.Path, marker.Line);
								// noActivate is honored only while the session has a replay
								// source. Otherwise the opened document is activated.
								opened = workspace.Documents?.OpenDocument3(document.Path, marker.Line, -1, null, noActivate && ParentList.Session.ReplaySource != null);
							}
						}
						catch
						{
						}
						if (opened != null)
							return;
						// Reached when the file is not in a project, the open failed or returned
						// null.
						ParentList._Manager.ShowOutput(new SourceLocationViewModel(workspace, Info.Block, document.Path, CreateDisassemblyModel(workspace)));
						return;
					}
				}

				// Reached when there is no marker or the marker has no document.
				if (ParentList._Manager.ShowDisassemblyAutomatically)
				{
					var fallbackBlock = Info.Block;
					if (fallbackBlock != null)
					{
						workspace.Documents?.Pipeline?.ShowDisassembly(new AddressExpression.AtAddress((AddressInfo)fallbackBlock), false);
						return;
					}
				}
				// The last fallback, used when there is no block or automatic disassembly is off.
				ParentList._Manager.ShowOutput(CreateDisassemblyModel(workspace));
			}

			private DisassemblyViewModel CreateDisassemblyModel(MainWorkspace workspace)
			{
				// The parent list is passed along as the call stack source for the disassembly
				// view.
				return new DisassemblyViewModel(workspace, Info.Block, workspace.debugger.RegisterProvider, ParentList, Info);
			}

			/// <summary>
			/// A fixed text describing where a frame lies relative to the selection. It is computed
			/// once in the constructor, and UpdateState builds a new one on each restyle.
			/// </summary>
			private class FrameSummary : IToolWindowItem, AnnotationContent, IControlStatus
			{
				private StackFrameItem _Item;
				private readonly string _Summary;

				public FrameSummary(StackFrameItem item)
				{
					_Item = item;
					if (_Item.ParentList.IsCurrentThread)
					{
						// A positive offset means a deeper frame than the current one; for example
						// index 3 with current index 1 reads "2 frames above current".
						int offset = _Item._Index - _Item.ParentList._CurrentIndex;
						if (offset > 0)
						{
							_Summary = Pluralizer.Pluralize(offset, "frame", Pluralizer.CountFormat.Default) + " above current";
							return;
						}
						// For example, index 0 with current index 2 gives offset -2, so the count
						// is 2 and the text ends "below current".
						_Summary = Pluralizer.Pluralize(-offset, "frame", Pluralizer.CountFormat.Default) + " below current";
						return;
					}

					// In other threads the text is the thread name, or "Unknown thread", and ",
					// frame #2" is added for example at index 2. The top frame gets no number.
					string res = _Item.ParentList.Thread.GetName() ?? "Unknown thread";
					if (_Item._Index > 0)
						res += string.Format(", frame #{0}", _Item._Index);
					_Summary = res;
				}

				public Enum Icon => null;

				public string Summary => _Summary;

				public bool IsEnabled => true;

				public void Activate()
				{
					// Opens the call stack window for the current thread or the threads window
					// otherwise, then activates the frame, which also makes its thread current.
					var workspace = _Item.ParentList._Manager._ActiveProject;
					if (_Item.ParentList.IsCurrentThread)
						workspace.Documents?.Pipeline?.ShowToolWindow(DebuggerGuiCommand.ShowCallStack);
					else
						workspace.Documents?.Pipeline?.ShowToolWindow(DebuggerGuiCommand.ShowThreads);
					_Item.Activate(FrameActivationKind.Automatic);
				}
			}

			/// <summary>
			/// Annotation for historical statements. The label is taken from the evaluator once,
			/// and activation does nothing.
			/// </summary>
			private class LocationSummary : IToolWindowItem, AnnotationContent, IControlStatus
			{
				private readonly string _Summary;

				public LocationSummary(IWatchEvaluator evaluator)
				{
					_Summary = evaluator.Label;
				}

				public Enum Icon => null;

				public string Summary => _Summary;

				public bool IsEnabled => true;

				public TraceEventInfo? GetTraceEvent()
				{
					return null;
				}

				public void Activate()
				{
				}
			}
		}
	}

	/// <summary>
	/// Owns the per-thread stacks of one process, tracks the current stack, and bumps a version on
	/// each state change that is pushed to the process and to the manager.
	/// </summary>
	private class ThreadStackSession : IThreadStackSource, IDisposable
	{
		private DebugProcess _Process;
		private readonly DebugSessionManager _Manager;
		private readonly IDebuggerSession _Recorder;
		private StackFrameList _CurrentStack;
		private StackFrameList _MainStack;
		/// <summary>
		/// Incremented on every UpdateThreads pass and stamped onto each stack that is seen.
		/// </summary>
		private int _Generation;
		public readonly IWatchEvaluator Evaluator;
		public readonly IReplaySource ReplaySource;
		/// <summary>
		/// Raised on every NotifyStateChanged and sent to the process through SetOperationId.
		/// </summary>
		private int _Version;
		private IThreadStack[] _Stacks;

		/// <summary>
		/// Keyed by thread object. The main stack's key is process.Frames, which UpdateThreads
		/// never removes.
		/// </summary>
		readonly Dictionary<DebugThread, StackFrameList> _StacksByThread = new Dictionary<DebugThread, StackFrameList>();

		public IMemoryReader ThreadState => _Process.Symbols;

		public StackFrameList CurrentStack
		{
			get
			{
				return _CurrentStack;
			}
			set
			{
				if (_CurrentStack != value)
				{
					var previous = _CurrentStack;
					if (_CurrentStack != null)
						_CurrentStack.CurrentFrameChanged -= OnCurrentFrameChanged;
					if (value != null)
						value.CurrentFrameChanged += OnCurrentFrameChanged;
					_CurrentStack = value;
					previous?.RefreshStates();
					_CurrentStack?.RefreshStates();
					// Switching threads invalidates watches, because their values depend on the
					// current thread.
					NotifyStateChanged(true, false);
				}
			}
		}

		public IRunningTask RunningTask => _Process.RunningTask;

		public int Version
		{
			get
			{
				return _Version;
			}
			private set
			{
				_Version = value;
			}
		}

		/// <summary>
		/// The main thread's stack is created first and made current; other threads are added by
		/// UpdateThreads.
		/// </summary>
		public ThreadStackSession(DebugProcess process, DebugSessionManager manager, IDebuggerSession recorder)
		{
			_Process = process;
			Evaluator = process as IWatchEvaluator;
			ReplaySource = process as IReplaySource;
			_Manager = manager;
			_Recorder = recorder;
			// The main stack uses the process's Frames as its thread and is also registered under
			// that key.
			_MainStack = new StackFrameList(process.Frames, manager.DocumentLocator, manager, this);
			_StacksByThread[process.Frames] = _MainStack;
			CurrentStack = _MainStack;
			// Handlers are attached before the first UpdateThreads, so no change slips between the
			// two.
			_Process.Threads.SubscribeChanged(new EventHandler(OnThreadsChanged));
			_Process.Changed += new EventHandler(OnTaskChanged);
			UpdateThreads();
			UpdateTaskTracking();
		}

		private void UpdateTaskTracking()
		{
			// Each process change re-registers the process's current running task with the
			// manager's scheduler.
			_Manager._Scheduler.Track(_Process.RunningTask, 1000d);
		}

		private void OnTaskChanged(object sender, EventArgs e)
		{
			UpdateTaskTracking();
		}

		private void OnThreadsChanged(object sender, EventArgs e)
		{
			UpdateThreads();
		}

		/// <summary>
		/// Generation marking: every thread seen in this pass is stamped, and stacks left with an
		/// older stamp are removed, except the main thread's. Change events fire only when stacks
		/// were added or removed.
		/// </summary>
		private void UpdateThreads()
		{
			_Generation++;
			var added = new List<IThreadStack>();
			foreach (var thread in _Process.Threads.GetThreads() ?? Array.Empty<DebugThread>())
			{
				// For example, if A and B are known and a pass sees B and C, then C is added, B
				// gets CheckFrameCount, and A keeps an old stamp and is removed unless it is the
				// main thread.
				if (!_StacksByThread.TryGetValue(thread, out var stack))
				{
					stack = new StackFrameList(thread, _Manager.DocumentLocator, _Manager, this);
					_StacksByThread[thread] = stack;
					added.Add(stack);
				}
				else
					stack.CheckFrameCount();
				stack.Generation = _Generation;
			}

			var removed = new List<StackFrameList>();
			// Removals are collected first because a Dictionary cannot be changed while it is
			// enumerated.
			foreach (var pair in _StacksByThread)
			{
				if (pair.Value.Generation != _Generation && pair.Key != _Process.Frames)
					removed.Add(pair.Value);
			}

			foreach (var stack in removed)
			{
				_StacksByThread.Remove(stack.SourceThread);
				stack.Dispose();
			}

			// The snapshot is rebuilt on every pass, but StacksChanged fires only on additions or
			// removals.
			Stacks = _StacksByThread.Values.ToArray();
			if (added.Count > 0 || removed.Count > 0)
				StacksChanged?.Invoke(this, new CollectionDeltaArgs<IThreadStack>.Delta(added.ToArray().NullIfEmpty(), removed.ToArray().NullIfEmpty()));
		}

		public IThreadStack[] Stacks
		{
			get
			{
				return _Stacks;
			}
			private set
			{
				_Stacks = value;
			}
		}

		/// <summary>
		/// Explicit interface view of the current stack.
		/// </summary>
		IThreadStack IThreadStackSource.ActiveStack => CurrentStack;

		public event EventHandler<CollectionDeltaArgs<IThreadStack>> StacksChanged;

		/// <summary>
		/// Clearing CurrentStack unhooks the frame handler and bumps the version before the stacks
		/// are disposed.
		/// </summary>
		public void Dispose()
		{
			_Process.Changed -= new EventHandler(OnTaskChanged);
			_Process.Threads.UnsubscribeChanged(new EventHandler(OnThreadsChanged));
			// Goes through the setter, so the frame handler is removed before any stack is
			// disposed.
			CurrentStack = null;
			foreach (var stack in _StacksByThread.Values)
				stack.Dispose();
			_StacksByThread.Clear();
			_MainStack = null;
			// Replaces the scheduler's tracked task with null.
			_Manager._Scheduler.Track(null, 0d);
		}

		private void OnCurrentFrameChanged(object sender, EventArgs e)
		{
			// A frame change within the current thread refreshes watches without invalidating
			// them.
			NotifyStateChanged(false, false);
		}

		/// <summary>
		/// Each change bumps the version and pushes it to the process, so watches created with an
		/// older version can be told apart.
		/// </summary>
		internal void NotifyStateChanged(bool invalidate, bool sessionChanged = false)
		{
			Version++;
			// The new version goes to the process before the manager is notified.
			_Process.SetOperationId(Version);
			if (sessionChanged)
			{
				// A session change sends SessionChanged instead of a refresh request.
				_Manager?.NotifyWatchRefresh(new DisassemblyStateArgs.SessionChanged());
				return;
			}
			_Manager?.NotifyWatchRefresh(new DisassemblyStateArgs.RefreshRequested(invalidate));
		}

		public void ApplyOptionalSets(MainWorkspace workspace, bool noActivate)
		{
			CurrentStack?.ApplyOptionalSets(workspace, noActivate);
		}

		internal void SetWatchSource(DebugValue value = null)
		{
			// Halts the process with the given value, or with null when none is given.
			_Process.Halt(value);
		}

		internal void RefreshStacks()
		{
			// Iterates a copy so stacks can change while each one is restyled.
			foreach (var stack in _StacksByThread.Values.ToArray())
				stack.RefreshStates();
		}

		internal bool OwnsTarget(DebugProcess process)
		{
			// Reference comparison with the process this session was built for.
			return process == _Process;
		}
	}

	/// <summary>
	/// A line annotation registered with a document on construction and removed on Dispose. SetLine
	/// lets line tracking move it as the text is edited.
	/// </summary>
	public class SourceBreakpointLocation : BreakpointLocations.IBreakpointMarker, DocumentLineTracker.ILineBreakpoint, IDisposable
	{
		private readonly DocumentBreakpointLocation _Document;
		private int _Line;
		private readonly AnnotationContent _Annotation;

		public int Line
		{
			get
			{
				return _Line;
			}
			private set
			{
				_Line = value;
			}
		}

		public AnnotationContent Location => _Annotation;

		public SourceBreakpointLocation(DocumentBreakpointLocation document, int line, AnnotationContent annotation)
		{
			_Document = document;
			Line = line;
			_Annotation = annotation;
			// A null document is allowed, and the marker then is simply not registered.
			document?.AddBreakpoint(this);
		}

		public void SetLine(int line)
		{
			Line = line;
		}

		public void Dispose()
		{
			_Document?.RemoveBreakpoint(this);
		}
	}

	/// <summary>
	/// The execution-line marker behind a stack frame. It carries a state and an annotation for its
	/// document line, and it may also be registered at a code address.
	/// </summary>
	public class LineExecutionMarker : BreakpointLocations.IBreakpointMarker, DocumentLineTracker.ILineBreakpoint, IDisposable
	{
		private ObservableLineExecutionState _State;
		public readonly DocumentBreakpointLocation sourceNode;
		/// <summary>
		/// Set only by Attach. Without it, SetState notifies only the document.
		/// </summary>
		private BreakpointLocations.BreakpointRegistry _Registry;
		private IDisposable _Registration;
		private int _Line;
		private AnnotationContent _Annotation;

		public ObservableLineExecutionState ExecutionState
		{
			get
			{
				return _State;
			}
			private set
			{
				_State = value;
			}
		}

		public LineExecutionMarker(DocumentBreakpointLocation document, int line, ObservableLineExecutionState state)
		{
			sourceNode = document;
			Line = line;
			ExecutionState = state;
			document?.AddBreakpoint(this);
		}

		public int Line
		{
			get
			{
				return _Line;
			}
			private set
			{
				_Line = value;
			}
		}

		public AnnotationContent Annotation
		{
			get
			{
				return _Annotation;
			}
			private set
			{
				_Annotation = value;
			}
		}

		public void SetState(ObservableLineExecutionState state, AnnotationContent annotation)
		{
			ExecutionState = state;
			Annotation = annotation;
			// Both the document and the address registry, if attached, are told to redraw after
			// state and annotation change.
			sourceNode?.RequestRefresh();
			_Registry?.RaiseChanged();
		}

		public void Dispose()
		{
			sourceNode?.RemoveBreakpoint(this);
			// Releases the address registration made by Attach, if any.
			DisposeHelper.Dispose(ref _Registration);
		}

		public void SetLine(int line)
		{
			Line = line;
		}

		/// <summary>
		/// Bitwise test: true when any of the given state flags is set.
		/// </summary>
		internal bool HasState(ObservableLineExecutionState state)
		{
			// For example, asking with CurrentStatement|SelectedFrame while the state is
			// SelectedFrame returns true.
			return (ExecutionState & state) != 0;
		}

		internal void Attach(BreakpointLocations.BreakpointRegistry registry, ulong address)
		{
			_Registry = registry;
			// Keeps the registration so that Dispose can undo it.
			_Registration = registry.AddBreakpoint(address, this);
		}
	}

	/// <summary>
	/// Pairs a value with a stack session. When its handler runs, the process is halted with that
	/// value through SetWatchSource.
	/// </summary>
	private class WatchEvaluationHandler
	{
		private readonly DebugValue _Value;
		private readonly ThreadStackSession _Session;

		public WatchEvaluationHandler(DebugValue value, ThreadStackSession session)
		{
			_Value = value;
			_Session = session;
		}

		public void OnWatchChanged(object sender, EventArgs e)
		{
			_Session?.SetWatchSource(_Value);
		}
	}

	/// <summary>
	/// Editor commands for a source document. Each one reads the selection start and returns
	/// quietly when it is invalid.
	/// </summary>
	[CommandGroup("Debug.Document", IdPrefix = "_Debug")]
	private class DocumentTargets : IDebuggerDocumentTargets, ISystematicCommandTarget, ISystematicCommandTargetWithNewCommands
	{
		private readonly DebugSessionManager _Manager;
		private readonly IProjectDocument _DocumentObject;
		private readonly EditorDocument5 _Document;

		public DocumentTargets(DebugSessionManager manager, IProjectDocument documentObject, EditorDocument5 document)
		{
			_Manager = manager;
			_DocumentObject = documentObject;
			_Document = document;
		}

		public void SetNextStatement(CommandContext2 ctx)
		{
			SourceCoordinates position = _Document.GetSelection().GetStart();
			if (!position.Valid)
				return;
			// Without a tracked document, set-next-statement does nothing.
			var doc = _Manager.DocumentLocator.GetDocument(_DocumentObject.FullPath, false, true);
			if (doc == null)
				return;
			// The editor line is mapped back to the original line, and the tracked document's
			// loaded path is used, so the request matches what the debugger loaded.
			var address = new AddressExpression.AtSourceLine(doc.LoadedPath, doc.ToOriginalLine(position.Line));
			_Manager._Session?.RequestFrameMemory(address);
		}

		[VisibleCommand("View Disassembly", ContextMenuPath = "Editor/View Disassembly")]
		public void ViewDisassembly(CommandContext2 ctx)
		{
			SourceCoordinates position = _Document.GetSelection().GetStart();
			if (!position.Valid)
				return;
			var doc = _Manager.DocumentLocator.GetDocument(_DocumentObject.FullPath, false, true);
			// Without a tracked document the editor line is used unchanged.
			_Manager._ActiveProject.Documents?.Pipeline?.ShowDisassembly(new AddressExpression.AtSourceLine(_DocumentObject.FullPath, doc?.ToOriginalLine(position.Line) ?? position.Line), true);
		}

		[VisibleCommand(null, ContextMenuPath = "Editor/Add to Watch", GlobalConditionMask = CommandConditionMask.DebugSessionActive)]
		public void AddToWatch(CommandContext2 ctx)
		{
			DoAddToWatch(WatchType.Regular);
		}

		[VisibleCommand(null, ContextMenuPath = "Editor/Add to Live Watch", GlobalConditionMask = CommandVisibilityFlags.Visible | CommandVisibilityFlags.Enabled)]
		public void AddToLiveWatch(CommandContext2 ctx)
		{
			DoAddToWatch(WatchType.Live);
		}

		[VisibleCommand(null, ContextMenuPath = "Editor/Add to Graph", GlobalConditionMask = CommandConditionMask.DebugSessionActive)]
		public void AddToGraph(CommandContext2 ctx)
		{
			DoAddToWatch(WatchType.Graph);
		}

		private void DoAddToWatch(WatchType type)
		{
			SourceCoordinates position = _Document.GetSelection().GetStart();
			if (!position.Valid)
				return;
			// The caret is mapped through the language session for the file. When no session or
			// mapping exists, nothing is added.
			var sink = _Manager._ActiveProject.LanguageSystem.GetOrOpenSession(_DocumentObject.FullPath, PaneSlot.None)?.MapPosition(position);
			if (sink == null)
				return;
			var request = new WatchExpressionRequest(sink.GetExpression(true));
			if (type == WatchType.Graph)
			{
				// Graph requests go to the graph. Regular and live watches go to AddWatch, and
				// live ones are tagged "LiveMemory".
				_Manager._ActiveProject.debugger.Navigator.AddToGraph(request, null);
				return;
			}
			_Manager._ActiveProject.debugger.Navigator.AddWatch(request, type == WatchType.Live ? "LiveMemory" : null, sink);
		}

		private enum WatchType
		{
			Regular = 0,
			Live = 1,
			Graph = 2,
		}
	}

	/// <summary>
	/// Disassembly-view commands that act on the view's current line.
	/// </summary>
	[CommandGroup("Debug.Document", IdPrefix = "_Debug")]
	private class DisassemblyTargets : IDebuggerDocumentTargets, ISystematicCommandTarget, ISystematicCommandTargetWithNewCommands
	{
		private readonly DebugSessionManager _Manager;
		private readonly DisassemblyDocument _Document;

		public DisassemblyTargets(DebugSessionManager manager, DisassemblyDocument document)
		{
			_Manager = manager;
			_Document = document;
		}

		public void SetNextStatement(CommandContext2 ctx)
		{
			var address = DebugExpressionHelper.GetPosition(_Document.GetView().CurrentLine).GetRange();
			// Nothing is requested when the current line has no address range.
			if (address != null)
				_Manager._Session?.RequestFrameMemory(new AddressExpression.AtAddress(address));
		}

		[VisibleCommand("Go to Source Code", ContextMenuPath = "Editor/Go to Source Code")]
		public void GoToSource(CommandContext2 ctx)
		{
			// Nothing happens when the current line has no breakpoint information.
			BreakpointInfo? location = DebugExpressionHelper.GetPosition(_Document.GetView().CurrentLine).FindBreakpoint();
			if (location.HasValue)
			{
				var info = location.Value;
				if (info.Location.IsValid)
				{
					_Manager._ActiveProject.Documents?.OpenDocument3(info.Location.File, info.Location.ZeroBasedLine, -1, null, false);
					return;
				}
				// Shown only when the parsed location exists but is not valid.
				_Manager._ActiveProject.Documents?.CloseDocument("Could not find any source at this location");
			}
		}
	}

	/// <summary>
	/// Toolbar and menu commands that forward to the manager. The condition masks decide when each
	/// command is enabled.
	/// </summary>
	[CommandGroup("Debug", IdPrefix = "_Debug")]
	private class DebugCommands : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
	{
		private DebugSessionManager _Debugger;

		public DebugCommands(DebugSessionManager debugger)
		{
			_Debugger = debugger;
		}

		[VisibleCommand("Start Debugging", GlobalConditionMask = CommandConditionMask.DebuggingAllowed)]
		public void StartDebugging(CommandContext2 ctx)
		{
			StartDebuggingAdvanced(ctx, DebugStartKind.Regular);
		}

		[VisibleCommand(null, GlobalConditionMask = CommandConditionMask.DebuggingAllowed)]
		public void StartDebuggingAdvanced(CommandContext2 ctx, DebugStartKind kind)
		{
			// Every start command, the plain one included, goes through StartDebugging2 with a
			// null second argument.
			_Debugger.StartDebugging2(kind, null);
		}

		[VisibleCommand("Stop Debugging", ToolbarItemPath = "Stop Debugging", GlobalConditionMask = CommandConditionMask.DebugSessionActive)]
		public void StopDebugging(CommandContext2 ctx)
		{
			_Debugger.StopSession(null);
		}

		[VisibleCommand("Restart Debugging", ToolbarItemPath = "Restart Debugging", GlobalConditionMask = CommandConditionMask.DebugSessionActive)]
		public void RestartDebugging(CommandContext2 ctx)
		{
			_Debugger.RestartSession();
		}

		[VisibleCommand("Request Debug Break", ToolbarItemPath = "Request Debug Break", GlobalConditionMask = DebugSessionState.Running | DebugSessionState.Replaying)]
		public void HaltTarget(CommandContext2 ctx)
		{
			_Debugger.BreakNow();
		}

		[VisibleCommand(null, GlobalConditionMask = DebugSessionState.Halted)]
		public void ResumeDebugging(CommandContext2 ctx, DebugResumeKind kind)
		{
			// Passes null as the second argument, unlike Apply, which forwards IsDisassembly.
			_Debugger.ResumeSession(kind, null);
		}

		[VisibleCommand(null, GlobalConditionMask = DebugSessionState.Historical)]
		public void GoToRecordedEvent(CommandContext2 ctx, HistoricalStepKind kind)
		{
			_Debugger.GoToHistoricalStep(kind);
		}

		[VisibleCommand("Resume Regular Debugging", ToolbarItemPath = "Resume Regular Debugging", GlobalConditionMask = DebugSessionState.Historical)]
		public void ResumeNormalDebugging(CommandContext2 ctx)
		{
			// Leaving the historical view clears the controller's selection.
			_Debugger.SessionController.ClearSelection();
		}

		[VisibleCommand("Go Back in Debugger Timeline", ToolbarItemPath = "Go Back in Debugger Timeline", GlobalConditionMask = DebugSessionState.Halted)]
		public void GoToLastRecordedStep(CommandContext2 ctx)
		{
			// The same as GoToRecordedEvent with the Last step kind.
			_Debugger.GoToHistoricalStep(HistoricalStepKind.Last);
		}
	}

	/// <summary>
	/// Represents one scope held in the manager's _ScopeToken.
	/// </summary>
	private class SessionScopeToken : IDisposable
	{
		private readonly DebugSessionManager _Manager;

		public SessionScopeToken(DebugSessionManager manager)
		{
			_Manager = manager;
		}

		/// <summary>
		/// Clears the manager's token only if it is still this one, so disposing an older scope
		/// does not cancel a newer one.
		/// </summary>
		public void Dispose()
		{
			if (_Manager._ScopeToken == this)
				_Manager._ScopeToken = null;
		}
	}

	/// <summary>
	/// Publishes the current resume event as the location node.
	/// </summary>
	public class CurrentLocationProvider : PseudoEventProvider
	{
		private ResumeTraceEvent _Node;

		public IPresenterHost CurrentNode => _Node;

		public event EventHandler NodeChanged;

		/// <summary>
		/// NodeChanged fires only on an actual change.
		/// </summary>
		internal void SetNode(ResumeTraceEvent node)
		{
			// Reference comparison, so setting the same node again raises nothing.
			if (_Node == node)
				return;
			_Node = node;
			NodeChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
