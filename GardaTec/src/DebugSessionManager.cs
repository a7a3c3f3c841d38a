/*
 * Runs one debugging session for the workspace and keeps the editor, watches and breakpoints in
 * step with it. LaunchSession builds a DebugSession2 and subscribes OnSessionStateChanged, which
 * handles stops, lifecycle payloads and resets. On a stop with target info it builds a
 * DebugTargetSession and may resolve a replay or recording handler. UpdateActiveProcess then picks
 * the process to show (override evaluator first, then the handler's target, then the stopped
 * target), rebuilds the ThreadStackSession and raises the events. Watch requests try the stack
 * session's evaluator first, then frame value providers, then the live session. At session end
 * OnSessionEnded saves the register-set choices, tears everything down and runs the StopCallback.
 */
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Debugging;
using Dravidor.ObjectSystem;
using Dravidor.Core.Tools;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Dravidor.IDE.Framework.Debugging;
using SourceLocationInfo = ExpressionPath;

#pragma warning disable SA1306

public partial class DebugSessionManager : DocumentHostBase, IDebugSessionController, DebuggerSession
{
	/// <summary>
	/// The workspace that supplies preferences, layout changes, the status bar, documents and the
	/// debugger navigator.
	/// </summary>
	private readonly MainWorkspace _ActiveProject;

	private readonly PreferenceStore<DisassemblyViewPreferences> DisassemblyViewOptions;

	public readonly BreakpointManager3 Breakpoints;

	private readonly PreferenceStore<CallStackPreferences> _CallStackPreferences;
	public readonly BreakpointLocations DocumentLocator;
	public readonly RecordingSession2 SessionController;
	private readonly BackgroundTaskTracker _Scheduler;

	private DocumentPath _LastSourcePath;
	/// <summary>
	/// Set only by SetLastSourceLocation, which always stores column zero.
	/// </summary>
	private SourceCoordinates _LastSourceCoordinates;
	private AutoWatchCollection _AutoWatches;
	private bool _IsSuspended;
	private bool _RefreshPending;
	/// <summary>
	/// Backing field; assign through Frames so the globals and RTOS-object roots follow the new
	/// frames.
	/// </summary>
	private DebuggerService[] _Frames;
	/// <summary>
	/// Handler resolved on a stop, through Engine or a recording job. While it is set, SessionState
	/// reports Replaying, and its Target outranks the stopped target in UpdateActiveProcess.
	/// </summary>
	private ICommandHandler _ActiveHandler;
	private IResolverHost _Engine;
	/// <summary>
	/// Held while the stop is shown with no handler. It is released on a stop payload, when the
	/// session ends, or on a stop without target info.
	/// </summary>
	private IDisposable _NavigatorLock;
	/// <summary>
	/// Set by SetOverrideLocation. It outranks every other candidate in UpdateActiveProcess and in
	/// ResolveLocationInfo.
	/// </summary>
	private IWatchEvaluator _OverrideEvaluator;
	private DebugProcess _ActiveProcess;
	private DebugTargetSession _TargetSession;
	private ThreadStackSession _StackSession;
	private DebugSession2 _Session;
	private StepFlags _StepFlags;
	public readonly IExpressionSource LocalsWatch;
	private readonly RegisterSetServices _Services;
	public const int MaxRecords = 200;
	private bool _StartInProgress;
	private Action _StopCallback;
	private BreakpointManager3.Breakpoint2 _ActiveRecordingBreakpoint;
	private SourceBreakpointLocation _OverrideLocation;
	/// <summary>
	/// Counts register-set changes since the last stop. A nonzero count at session end writes the
	/// enabled optional sets back to workspace preferences.
	/// </summary>
	private int _RegisterSetChanges;
	/// <summary>
	/// Counts BreakNow requests. While it is nonzero, a stop does not hand control to a handler. It
	/// is reset to zero by the next stop that carries target info.
	/// </summary>
	private int _HaltRequests;
	/// <summary>
	/// Set by BeginScope. A non-null token at session end turns on ShowDisassemblyOnFirstStop.
	/// </summary>
	private SessionScopeToken _ScopeToken;
	private int _FrameActivationCount;
	/// <summary>
	/// Raised by one on each NotifyWatchRefresh.
	/// </summary>
	private int _EvaluationEpoch;

	public BackgroundTasks Scheduler => _Scheduler;

	/// <summary>
	/// True only when at least one frame is a ReportingSession.SessionTarget. Null frames give
	/// false.
	/// </summary>
	public bool HasFrames
	{
		get
		{
			var frames = Frames;
			if (frames == null)
				return false;
			return frames.Any(f => f is ReportingSession.SessionTarget);
		}
	}

	/// <summary>
	/// Both value roots are fed from the first IGlobalsSource among Frames, through the Frames
	/// setter.
	/// </summary>
	public readonly PresetManager expressionCache = new PresetManager();
	public readonly ValueRootNode globalsRoot = new ValueRootNode("Globals");
	public readonly ValueRootNode objectsRoot = new ValueRootNode("RTOS Objects");
	private readonly CurrentLocationProvider _LocationProvider = new CurrentLocationProvider();

	/// <summary>
	/// Breakpoints must be built after DocumentLocator because they receive it.
	/// HandleCallStackPreferencesChanged runs once here so StepFlags matches the preferences before
	/// any session exists. At that point _Session and _StackSession are null, so nothing is
	/// forwarded.
	/// </summary>
	public DebugSessionManager(SystematicScope node, MainWorkspace mainWorkspace)
		: base(node)
	{
		_ActiveProject = mainWorkspace;
		LocalsWatch = new WatchCollection(this, new ExpressionOptions.LocalVariables(), "Locals");
		_Services = new RegisterSetServices();
		Services.SubscribeChanged(new EventHandler(OnRegisterSetsChanged));
		_AutoWatches = new AutoWatchCollection(this);
		DisassemblyViewOptions = ((PreferenceProvider)mainWorkspace.PreferencesFile).GetPreferences<DisassemblyViewPreferences>();
		_Scheduler = new BackgroundTaskTracker(mainWorkspace.ProductVersion);
		ErrorReporter.RegisterCommandTarget(base.SystematicNode, new DebugCommands(this), CommandFlags.None);
		DocumentLocator = new BreakpointLocations(mainWorkspace);
		Breakpoints = new BreakpointManager3(this, DocumentLocator);
		SessionController = new RecordingSession2(this, mainWorkspace);
		SessionController.RecordingStarted += new EventHandler(OnRecordingStarted);
		_CallStackPreferences = ((PreferenceProvider)mainWorkspace.PreferencesFile).GetPreferences<CallStackPreferences>();
		_CallStackPreferences.ValueChanged += OnCallStackPreferencesChanged;
		HandleCallStackPreferencesChanged();
		_ActiveProject.activeDocument.Subscribe(new EventHandler<ValueChangedEventArgs<IActivatable>>(OnActiveDocumentChanged));
	}

	public bool IsSuspended
	{
		get
		{
			return _IsSuspended;
		}
		set
		{
			_IsSuspended = value;
		}
	}

	/// <summary>
	/// True when the active document is a ProjectDocument whose VirtualDocument is an
	/// ISnapshotSource. ResumeSession uses it when no atDebugBreak value is passed.
	/// </summary>
	public bool IsAtDebugBreak => (_ActiveProject.activeDocument.GetValue() as ProjectDocument)?.VirtualDocument is ISnapshotSource;

	public bool RefreshPending
	{
		get
		{
			return _RefreshPending;
		}
		private set
		{
			_RefreshPending = value;
		}
	}

	/// <summary>
	/// The flag is cleared again by OnActiveDocumentChanged when an IDockableProjectDocument
	/// becomes active.
	/// </summary>
	public void MarkRefreshPending()
	{
		RefreshPending = true;
	}

	/// <summary>
	/// The flag is set only when highlighting is on and updates are not suspended. For example,
	/// Highlight=true with Suspend=true clears it. The change goes through the StepFlags setter,
	/// which forwards only when the value really changes.
	/// </summary>
	void HandleCallStackPreferencesChanged()
	{
		if (_CallStackPreferences.Value.HighlightInactiveFrames && !_CallStackPreferences.Value.SuspendUpdates)
			StepFlags |= StepFlags.HighlightInactiveFrames;
		else
			StepFlags &= ~StepFlags.HighlightInactiveFrames;
		_StackSession?.RefreshStacks();
	}

	public DebuggerService[] Frames
	{
		get
		{
			return _Frames;
		}
		private set
		{
			_Frames = value;
			// Both roots take the first IGlobalsSource. A null array, or no such source, passes
			// null and clears them.
			globalsRoot.SetSource(value?.OfType<IGlobalsSource>().FirstOrDefault()?.GetGlobals());
			objectsRoot.SetSource(value?.OfType<IGlobalsSource>().FirstOrDefault()?.GetRtosObjects());
		}
	}

	internal IDocumentBinding ActiveBinding => _ActiveHandler;

	/// <summary>
	/// The setter disposes the current handler first. It re-resolves one only while stopped with
	/// target info, with no pending halt and an active recording. It then invalidates the session
	/// and calls UpdateActiveProcess, so the shown process follows the new handler before it runs.
	/// </summary>
	public IResolverHost Engine
	{
		get
		{
			return _Engine;
		}
		set
		{
			_Engine = value;
			DisposeHelper.Dispose(ref _ActiveHandler);
			var targetSession = _TargetSession;
			if (targetSession != null && _HaltRequests == 0 && SessionController.Recording != null)
			{
				var handler = _Engine?.Resolve(targetSession.CreateCallbacks());
				if (handler != null)
					_ActiveHandler = handler;
			}
			_Session?.Invalidate();
			UpdateActiveProcess();
			_ActiveHandler?.Execute();
		}
	}

	/// <summary>
	/// Handles three kinds of events: a stopped-state change (target info or none), a lifecycle
	/// payload, and a reset.
	/// </summary>
	private void OnSessionStateChanged(DebugSession2 session, DebugSession2.SessionEventArgs e)
	{
		if (e is DebugSession2.SessionEventArgs.SessionStoppedArgs stopped)
		{
			// Stop info may be null; the target session, location node and navigator lock are then
			// cleared.
			var targetSession = (stopped.Info != null) ? new DebugTargetSession(this, stopped.Info) : null;
			_LocationProvider.SetNode(targetSession?.locationProvider);
			DisposeHelper.Replace(ref _TargetSession, targetSession);
			if (targetSession == null)
				DisposeHelper.Dispose(ref _NavigatorLock);

			// Remembered so the session is also invalidated when a handler goes away, not only
			// when a new one appears.
			bool hadHandler = _ActiveHandler != null;
			DisposeHelper.Dispose(ref _ActiveHandler);
			// A stop the user asked for through BreakNow is shown directly, not passed to a
			// handler.
			if (targetSession != null && _HaltRequests == 0)
			{
				var recording = SessionController.Recording;
				if (recording != null)
				{
					var handler = _Engine?.Resolve(targetSession.CreateCallbacks());
					if (handler != null)
						_ActiveHandler = handler;
					else
					{
						// Fallback when the engine resolves nothing: the stop breakpoint's
						// recording job, but only if that job is enabled.
						BasicBreakpointConfiguration.RecordingJob job = targetSession.target.GetStopBreakpoint()?.GetRecordingJob();
						if (job != null && job.IsEnabled)
							_ActiveHandler = new RecordingSession(job, recording, targetSession.CreateCallbacks());
					}
				}
			}

			// An existing lock is kept. A new one is taken only for a plain stop with no handler.
			if (targetSession != null && _ActiveHandler == null && _NavigatorLock == null)
				_NavigatorLock = _ActiveProject.debugger.Navigator?.AcquireLock();
			if (targetSession != null)
				_HaltRequests = 0;
			// Non-short-circuit OR; either side is enough. For example, hadHandler=true with no
			// new handler still invalidates.
			if ((_ActiveHandler != null) | hadHandler)
				_Session?.Invalidate();

			UpdateActiveProcess();
			// Here UpdateActiveProcess has chosen the override evaluator, so the navigator is
			// pointed at the real stopped target explicitly.
			if (targetSession != null && _OverrideEvaluator != null && _ActiveHandler == null)
				Navigator?.ShowTarget(targetSession.target);
			_ActiveHandler?.Execute();
			return;
		}

		var payloadArgs = e as DebugSession2.SessionEventArgs.SessionPayloadArgs;
		if (payloadArgs == null)
		{
			// Reset events only notify the stack session; they are not forwarded through
			// StateChanged.
			if (e is DebugSession2.SessionEventArgs.SessionResetArgs)
				_StackSession?.NotifyStateChanged(false, true);
			return;
		}

		// Applies frames and register sets before attaching the session controller, then falls
		// through to raise StateChanged with the payload.
		if (payloadArgs.Payload is DebugLifecycleEventArgs.DebugStoppedEvent stopEvent)
		{
			DisposeHelper.Dispose(ref _NavigatorLock);
			ApplyStopEvent(stopEvent);
			SessionController.Attach(_Session);
		}
		else if (payloadArgs.Payload is DebugLifecycleEventArgs.DebugStopped ended)
		{
			// Unsubscribes so the ended session raises nothing further. It returns early because
			// OnSessionEnded raises StateChanged itself, and only for the current session.
			session.StateChanged -= OnSessionStateChanged;
			DisposeHelper.Dispose(ref _NavigatorLock);
			OnSessionEnded(session, ended);
			SessionController.Shutdown();
			return;
		}
		else if (payloadArgs.Payload is DebugLifecycleEventArgs.ErrorOccurred error)
		{
			// The error is shown as output and then forwarded through StateChanged like other
			// payloads.
			ShowOutput(new ErrorViewModel(_ActiveProject, error.Error, false));
		}

		StateChanged?.Invoke(this, payloadArgs.Payload);
	}

	/// <summary>
	/// Frames becomes a one-element array holding the stop's service, or null. Register sets are
	/// gathered from every frame that is an IRegisterSetSource. The enabled optional sets come from
	/// workspace preferences, and any missing link passes null.
	/// </summary>
	private void ApplyStopEvent(DebugLifecycleEventArgs.DebugStoppedEvent a)
	{
		if (a.Service != null)
			Frames = new DebuggerService[] { a.Service };
		else
			Frames = null;

		var registerSets = new List<RegisterSetInfo>();
		var prefs = _ActiveProject.workspace.GetPreferenceStore<WorkspaceLevelDebugPreferences>();
		foreach (var service in Frames ?? Array.Empty<DebuggerService>())
		{
			if (service is IRegisterSetSource source)
				registerSets.AddRange(source.GetRegisterSets() ?? Array.Empty<RegisterSetInfo>());
		}
		Services.SetRegisterSets(registerSets.ToArray(), prefs?.GetValue()?.CPURegisters?.EnabledOptionalSets);
		// Reset after SetRegisterSets, so anything counted while loading is dropped. Only later
		// changes get persisted at session end.
		_RegisterSetChanges = 0;
	}

	/// <summary>
	/// Priority is override evaluator, then the handler's target, then the stopped target. An
	/// unchanged process returns early, so the stack session is not rebuilt needlessly.
	/// </summary>
	private void UpdateActiveProcess()
	{
		DebugProcess process = _OverrideEvaluator ?? _ActiveHandler?.Target ?? _TargetSession?.target;
		if (process == _ActiveProcess)
			return;

		_ActiveProcess = process;
		DisposeHelper.Dispose(ref _StackSession);
		var breakpoint = process?.GetStopBreakpoint() as BreakpointManager3.Breakpoint2;
		// The previous recording breakpoint is marked unresolved, then the new process's stop
		// breakpoint is marked resolved at the process's resolved location.
		_ActiveRecordingBreakpoint?.SetResolved(false, null);
		breakpoint?.SetResolved(true, process?.GetResolvedLocation());
		_ActiveRecordingBreakpoint = breakpoint;
		DisposeHelper.Dispose(ref _OverrideLocation);

		if (process == null)
			StateChanged?.Invoke(this, new DebugLifecycleEventArgs.TargetDetached());
		else
		{
			IDebuggerSession recorder = null;
			// The target session's recorder is passed only when the shown process is the stopped
			// target itself.
			if (process == _TargetSession?.target)
				recorder = _TargetSession.Recorder;
			_StackSession = new ThreadStackSession(process, this, recorder);
			StateChanged?.Invoke(this, new DebugLifecycleEventArgs.TargetAttached());
		}

		try
		{
			// Any exception from applying optional register sets is swallowed, so the events below
			// are still raised.
			_StackSession?.ApplyOptionalSets(_ActiveProject, true);
		}
		catch
		{
		}

		ExecutionStateChanged?.Invoke(this, new DisassemblyStateArgs.SessionStopped());
		NotifyWatchRefresh(new DisassemblyStateArgs.RefreshRequested(true));
	}

	/// <summary>
	/// EvaluationEpoch is raised before the events, so handlers already see the new value.
	/// Recording is enabled only while a stack session exists.
	/// </summary>
	private void NotifyWatchRefresh(DisassemblyStateArgs.RefreshRequested a)
	{
		EvaluationEpoch++;
		SessionController.SetRecordingEnabled(_StackSession != null);
		ExecutionStateChanged?.Invoke(this, a);
		WatchesRefreshRequested?.Invoke(this, a);
	}

	private void SetLastSourceLocation(DocumentPath path, int line)
	{
		_LastSourcePath = path;
		_LastSourceCoordinates = new SourceCoordinates(line, 0);
	}

	private void ShowOutput(ICommandTarget target)
	{
		_ActiveProject.SetFallbackOutput(target);
	}

	/// <summary>
	/// Returns at once for any session other than the current one. Register-set choices are saved
	/// first, while Services still holds them. An exception in the teardown block is reported, and
	/// the steps after it still run.
	/// </summary>
	private void OnSessionEnded(DebugSession2 session, DebugLifecycleEventArgs.DebugStopped e)
	{
		if (_Session != session)
			return;

		try
		{
			if (_RegisterSetChanges != 0)
			{
				_ActiveProject.workspace.GetPreferenceStore<WorkspaceLevelDebugPreferences>().GetValue().CPURegisters.EnabledOptionalSets = Services.GetEnabledOptionalSets();
				_RegisterSetChanges = 0;
			}
			DisposeHelper.Dispose(ref _OverrideLocation);
			Frames = null;
			_OverrideEvaluator = null;
			DisposeHelper.Dispose(ref _ActiveHandler);
			_LocationProvider.SetNode(null);
			DisposeHelper.Dispose(ref _TargetSession);
			UpdateActiveProcess();
			SetDisplayMode(DisplayMode.Popup);
			_Engine?.Release();
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(_ActiveProject, ex);
		}

		// Read before _Session is disposed and before the editing layout is restored and saved.
		_ActiveProject.workspace.ShowDisassemblyOnFirstStop = _ScopeToken != null;
		DisposeHelper.Dispose(ref _Session);
		StateChanged?.Invoke(this, e);
		_ActiveProject.workspace.ApplyLayoutChange(DockPerspective.Editing);
		_ActiveProject.workspace.SaveWorkspace();
		_ActiveProject.workspace.PersistLayout();
		_ActiveProject.StatusBar.SetText("Debugging session ended.", null);
		// Interlocked.Exchange takes the callback and clears the field in one step, so it runs at
		// most once.
		Interlocked.Exchange(ref _StopCallback, null)?.Invoke();
	}

	public bool IsActive => _Session != null || _StartInProgress;

	/// <summary>
	/// A recorded trace from the session controller wins over the live session.
	/// </summary>
	public IDebugSessionHandle CurrentTarget => SessionController?.CurrentTrace ?? _Session;

	/// <summary>
	/// The order of checks matters. A stack session with an evaluator reports Historical even while
	/// a handler is set. A stack session alone means Halted, and a session with neither means
	/// Running.
	/// </summary>
	public DebugSessionState SessionState
	{
		get
		{
			if (_Session == null)
				return _StartInProgress ? DebugSessionState.Starting : DebugSessionState.Idle;
			if (_StackSession?.Evaluator != null)
				return DebugSessionState.Historical;
			if (_ActiveHandler != null)
				return DebugSessionState.Replaying;
			if (_StackSession != null)
				return DebugSessionState.Halted;
			return DebugSessionState.Running;
		}
	}

	public event EventHandler<DebugLifecycleEventArgs> StateChanged;
	public event EventHandler<DisassemblyStateArgs> ExecutionStateChanged;
	public event EventHandler<DisassemblyStateArgs.RefreshRequested> WatchesRefreshRequested;

	public StepFlags StepFlags
	{
		get
		{
			return _StepFlags;
		}
		set
		{
			// An unchanged value is not forwarded, so setting the same flags again does not reach
			// the session.
			if (value == _StepFlags)
				return;
			_StepFlags = value;
			_Session?.SetFlags(_StepFlags);
		}
	}

	/// <summary>
	/// Tries three sources in turn. The first is the stack session's evaluator, using the current
	/// stack's source. The second, with no stack session and AllowWithoutSession set, is a frame
	/// value provider. The last is a live-session watch. Results from the last two are passed to
	/// NotifyWatchResults.
	/// </summary>
	public DebugValue EvaluateWatch(WatchExpressionRequest expr, WatchEvaluationFlags flags)
	{
		var res = _StackSession?.Evaluator?.Evaluate(expr, new WatchEvaluationOptions(flags), _StackSession?.CurrentStack?.CurrentSource);
		if (res != null)
			return res;

		bool tryLocal = false;
		if (_StackSession == null && (flags & WatchEvaluationFlags.AllowWithoutSession) != 0)
			tryLocal = true;

		if (tryLocal)
		{
			try
			{
				// Uses the first ExpressionValueItem frame whose provider is not null.
				var provider = Frames?.OfType<ExpressionValueItem>()
					.Select(i => i.GetValueProvider())
					.FirstOrDefault(i => i != null);
				if (provider != null)
				{
					// Any exception here is swallowed, and evaluation falls through to the live
					// session.
					var local = provider.Evaluate(expr, ValueEvaluationFlags.ReadMemory | ValueEvaluationFlags.ResolveChildren);
					if (local != null)
					{
						NotifyWatchResults(new DebugValue[] { local }, expr);
						return local;
					}
				}
			}
			catch
			{
			}
		}

		var frame = _StackSession?.CurrentStack?.CurrentLocation;
		// With RequireFrame and no selected frame, the result is null instead of a frameless
		// watch.
		if (frame == null && (flags & WatchEvaluationFlags.RequireFrame) != 0)
			return null;

		// Without a stack session the version is -1. The result is null when no session exists.
		var watch = _Session?.CreateWatch(expr, frame, _StackSession?.Version ?? -1);
		if (watch != null)
		{
			// The handler pairs the watch with the current stack session and runs when the watch
			// is cancelled.
			watch.Cancelled += new EventHandler(new WatchEvaluationHandler(watch, _StackSession).OnWatchChanged);
			NotifyWatchResults(new DebugValue[] { watch }, expr);
		}
		return watch;
	}

	/// <summary>The values of the expressions, loaded in the selected frame at each stop as the locals are (a debug engine's globals).</summary>
	internal IExpressionSource CreateWatches(ExpressionOptions options, string title) => new WatchCollection(this, options, title);

	/// <summary>
	/// The current stack's value source wins. Failing that, values load from the selected frame.
	/// With neither, the result is null.
	/// </summary>
	public IDeferredResult<DebugValue[]> LoadWatchValues(ExpressionOptions options)
	{
		var session = _Session;
		var source = _StackSession?.CurrentStack?.CurrentSource;
		if (source != null)
			return source.Query(options);

		var frame = _StackSession?.CurrentStack?.CurrentLocation;
		if (frame == null)
			return null;
		return LoadExpressionValues(options, session, frame);
	}

	private IDeferredResult<DebugValue[]> LoadExpressionValues(ExpressionOptions options, DebugSession2 session, IFrameSelector frame)
	{
		// The version is captured before the asynchronous load, so the watches carry the stack
		// version current at request time.
		int version = _StackSession?.Version ?? -1;
		if (session == null)
			return null;

		return AsyncExtensions.Transform(session.LoadExpressions(frame, options), (ExpressionValue4[] values) =>
		{
			var result = new List<DebugValue>();
			foreach (var value in values.EnsureNotNull())
			{
				// Values without a type or an expression are dropped from the result.
				if (value.GetValueType() != null && value.GetExpression() != null)
				{
					var watch = new WatchExpression(session, new WatchExpressionRequest(value.GetExpression()), frame, version, options.Formats?.GetFormat(value.GetExpression()), true);
					watch.Cancelled += new EventHandler(new WatchEvaluationHandler(watch, _StackSession).OnWatchChanged);
					result.Add(watch);
				}
			}
			var array = result.ToArray();
			// A default request marks these results as bulk-loaded, not tied to one expression.
			NotifyWatchResults(array, default(WatchExpressionRequest));
			return array;
		});
	}

	public IDeferredResult<bool> CanEvaluateExpression(RegisterRef register, string value)
	{
		// Null when no session is running.
		return _Session?.LoadRegisterValues(register, value);
	}

	/// <summary>
	/// Results are recorded only when a target session and a stack session exist and the stack
	/// session owns the stopped target. Without a current stack, the index passed is -1.
	/// </summary>
	internal void NotifyWatchResults(DebugValue[] values, WatchExpressionRequest request = default(WatchExpressionRequest))
	{
		if (_TargetSession != null && _StackSession != null && _StackSession.OwnsTarget(_TargetSession.target))
			_TargetSession.Recorder?.AddWatches(_StackSession.CurrentStack?.SourceThread, _StackSession.CurrentStack?.CurrentIndex ?? -1, values, request);
	}

	public IThreadStackSource SessionSource => _StackSession;

	public IMemoryReader RegisterProvider => _StackSession?.ThreadState;

	public bool ShowDisassemblyAutomatically => DisassemblyViewOptions.Value.ShowAutomatically;

	public DebuggerUI Navigator => _ActiveProject.Documents?.Pipeline;

	public IExpressionSource AutoWatchSource => _AutoWatches;

	public IAutoWatchCollection AutoWatchSink => _AutoWatches;

	public RegisterSetServices Services => _Services;

	/// <summary>
	/// Throws if a session already exists. The workspace is saved and switched to the debugging
	/// layout before the start. On failure the editing layout and popup mode come back, and
	/// DebugStopped is raised carrying the exception.
	/// </summary>
	private void LaunchSession(IDebugLauncher launcher, DebugStartKind kind)
	{
		if (_Session != null)
			throw new InvalidOperationException("A debug session is already running.");

		_ActiveProject.workspace.SaveWorkspace();
		_ActiveProject.workspace.ApplyLayoutChange(DockPerspective.Debugging);
		_ActiveProject.workspace.ClearDocumentCache();
		try
		{
			_StartInProgress = true;
			_FrameActivationCount = 0;
			// Clearing SuspendUpdates and notifying re-runs HandleCallStackPreferencesChanged
			// through the preference handler, so inactive-frame highlighting can switch back on.
			if (_CallStackPreferences.Value.SuspendUpdates)
			{
				_CallStackPreferences.Value.SuspendUpdates = false;
				_CallStackPreferences.MarkUnsaved();
				_CallStackPreferences.NotifyValueChanged();
			}

			SetDisplayMode(DisplayMode.Inline);

			var conditions = new DebugSession2.ConditionCollection();
			StateChanged?.Invoke(this, new DebugLifecycleEventArgs.DebugStartedEvent());
			SessionController.ClearWatchValues(conditions);

			DebugSessionStartMode mode;
			switch (kind)
			{
				case DebugStartKind.Regular:
					mode = DebugSessionStartMode.Regular;
					break;
				case DebugStartKind.Attach:
					mode = DebugSessionStartMode.Attach;
					break;
				case DebugStartKind.StepIntoMain:
					mode = DebugSessionStartMode.StepIntoProgram;
					break;
				case DebugStartKind.StepIntoEntryPoint:
					mode = DebugSessionStartMode.StepIntoEntryPoint;
					break;
				default:
					mode = DebugSessionStartMode.None;
					break;
			}

			bool autoResume = false;
			// For example, a Regular start whose condition collection has items becomes
			// StepIntoProgram with autoResume set to true.
			if ((mode == DebugSessionStartMode.Regular) && conditions.HasItems)
			{
				mode = DebugSessionStartMode.StepIntoProgram;
				autoResume = true;
			}

			var engine = launcher.StartDebugSession(default(DebugLaunchRequest), mode);
			_Session = new DebugSession2(this, _ActiveProject, engine, _StepFlags, Breakpoints, mode, conditions, autoResume);
			_Session.StateChanged += OnSessionStateChanged;
			_Session.Begin();
			// Cleared only after Begin returns. Until then IsActive is true and SessionState
			// reports Starting.
			_StartInProgress = false;
		}
		catch (Exception ex)
		{
			_StartInProgress = false;
			_ActiveProject.workspace.ApplyLayoutChange(DockPerspective.Editing);
			_ActiveProject.workspace.ClearDocumentCache();
			SetDisplayMode(DisplayMode.Popup);
			StateChanged?.Invoke(this, new DebugLifecycleEventArgs.DebugStopped(new DebugSessionInfo(ex)));
		}
	}

	/// <summary>
	/// Passes the same mode to the breakpoint bindings and the document locator: Inline while
	/// debugging, Popup otherwise.
	/// </summary>
	private void SetDisplayMode(DisplayMode mode)
	{
		Breakpoints.NotifyBindingEvent(mode);
		DocumentLocator.SetEnabledFromState(mode);
	}

	/// <summary>
	/// The callback runs once, at the end of OnSessionEnded. The watch source is detached before
	/// termination is requested.
	/// </summary>
	public void StopSession(Action a = null)
	{
		if (_Session == null)
			throw new InvalidOperationException("Debugging is not active");
		_StackSession?.SetWatchSource(null);
		_StopCallback = a;
		_Session.SetStopKind(StopKind.Terminate);
	}

	public void RestartSession()
	{
		if (_Session == null)
			throw new InvalidOperationException("Debugging is not active");
		_StackSession?.SetWatchSource(null);
		_Session.RequestRestart();
	}

	/// <summary>
	/// Does nothing when the active handler can execute. Otherwise the halt count goes up, so the
	/// resulting stop is shown instead of being passed to a handler.
	/// </summary>
	public void BreakNow()
	{
		if (_Session == null)
			throw new InvalidOperationException("Debugging is not active");
		if (_ActiveHandler?.CanExecute() ?? false)
			return;
		_HaltRequests++;
		_Session.RequestHalt();
	}

	/// <summary>
	/// In a historical view with no handler it returns quietly. This check comes before the
	/// no-session check, so that case never throws.
	/// </summary>
	public void ResumeSession(DebugResumeKind kind, bool? atDebugBreak = null)
	{
		if (_StackSession?.Evaluator != null && _ActiveHandler == null)
			return;
		if (_Session == null)
			throw new InvalidOperationException("Debugging is not active");
		_StackSession?.SetWatchSource(null);
		_Session.Resume(kind, atDebugBreak ?? IsAtDebugBreak);
	}

	public void GoToHistoricalStep(HistoricalStepKind a)
	{
		SessionController.Step(a);
	}

	public ISystematicCommandTarget CreateDisassemblyTargets(DisassemblyDocument a)
	{
		return new DisassemblyTargets(this, a);
	}

	/// <summary>
	/// Registers breakpoint and document command targets on the pane's node. It then returns the
	/// document binding, whose Tracked value is cast to the breakpoint location.
	/// </summary>
	public DocumentLineTracker.DocumentBinding CreateDocumentCommands(IProjectDocument document, EditorDocument5 pane, out DocumentBreakpointLocation breakpointLocation)
	{
		ErrorReporter.RegisterCommandTarget(pane.SystematicNode, Breakpoints.CreateCommands(document, pane), CommandFlags.None);
		ErrorReporter.RegisterCommandTarget(pane.SystematicNode, new DocumentTargets(this, document, pane), CommandFlags.None);

		var binding = DocumentLocator.CreateBinding(document, pane.GetTextBuffer(), document as NodeOptions);
		breakpointLocation = (DocumentBreakpointLocation)binding.Tracked;
		return binding;
	}

	public void ResetDebugView()
	{
		DocumentLocator.RemoveUnusedDocuments();
		Breakpoints.Restore(null, true);
	}

	internal void UpdateSourceNode(BreakpointManager3.Breakpoint2 a)
	{
		_Session?.AddBreakpoint(a);
	}

	/// <summary>
	/// Without a project, the current one is used, and a non-debuggable one throws. The selector's
	/// answer decides up-to-date; if it gives none, every project is checked. Attach, or an
	/// up-to-date project, launches at once. Otherwise a build runs first, and if it fails and the
	/// user declines, OperationCanceledException is thrown from the callback.
	/// </summary>
	public void StartDebugging2(DebugStartKind kind, IProjectSession project = null)
	{
		if (project == null)
		{
			var info = _ActiveProject.workspace.GetCurrentProject(true);
			project = info.Project as IProjectSession ?? throw new Exception(info.Project.Output.Label + " is not debuggable");
		}

		var selector = project as IProjectSelector;
		_ActiveProject.WorkspaceCommands.SaveAllDocuments();
		bool? selected = selector?.Select(true);
		bool upToDate = selected ?? _ActiveProject.workspace.CheckAllProjects(true);

		if (!_ActiveProject.workspace.RecordDebugSessions)
		{
			// Offers to turn on session recording only when it is off and some enabled breakpoint
			// has recording enabled.
			if (Breakpoints.Breakpoints.Any(b => b.IsRecordingEnabled && b.IsEnabled))
			{
				if (_ActiveProject.Documents?.IsOpen("The current workspace has event-recording breakpoints. Do you want to enable debug session recording to make use of them?") ?? false)
					_ActiveProject.workspace.RecordDebugSessions = true;
			}
		}

		if (upToDate || kind == DebugStartKind.Attach)
		{
			LaunchSession(project, kind);
			return;
		}

		Action<bool> onBuilt = succeeded =>
		{
			if (!succeeded)
			{
				if (_ActiveProject.Documents?.IsOpen("Build failed. Would you like to try debugging anyway?") != true)
					throw new OperationCanceledException();
			}
			LaunchSession(project, kind);
		};

		if (selector != null)
		{
			_ActiveProject.workspace.Configurations.RunForProject(WorkspaceCommands2.BuildWorkspace, selector, null, onBuilt);
			return;
		}
		_ActiveProject.workspace.Configurations.BuildAll(onBuilt);
	}

	public string ResolveDocumentPath(string documentPath)
	{
		// Null when the language system is missing or the resolved path is not valid.
		var resolved = _ActiveProject.LanguageSystem?.ResolvePath(documentPath, default(DocumentPath));
		return resolved?.IsValid == true ? resolved.Value.FullPath : null;
	}

	/// <summary>
	/// Invalid locations are ignored. The previous override location is disposed before the new one
	/// replaces it. UpdateActiveProcess also disposes it when the shown process changes.
	/// </summary>
	public void SetSourceLocation(DebuggerSourceLocation location, AnnotationContent note)
	{
		if (!location.IsValid)
			return;
		var doc = DocumentLocator.GetDocument(location.File, true, true);
		DisposeHelper.Dispose(ref _OverrideLocation);
		_OverrideLocation = new SourceBreakpointLocation(doc, location.ZeroBasedLine, note);
	}

	/// <summary>
	/// Names are refreshed only for the snapshot source of the active document; others are ignored.
	/// </summary>
	public void RefreshAutoWatches(ISnapshotSource a)
	{
		if (ReferenceEquals(a, (_ActiveProject.activeDocument.GetValue() as ProjectDocument)?.VirtualDocument))
			_AutoWatches.UpdateNames(a.Snapshot);
	}

	/// <summary>
	/// Launches straight from a path, with no save, build or project checks.
	/// </summary>
	public void StartDebuggingPath(string path)
	{
		LaunchSession(ReportingSession.CreateFactory(_ActiveProject, path), DebugStartKind.Regular);
	}

	/// <summary>
	/// Passing null removes the override, and the displayed process falls back to the handler's
	/// target or the stopped target.
	/// </summary>
	internal void SetOverrideLocation(IWatchEvaluator a)
	{
		_OverrideEvaluator = a;
		UpdateActiveProcess();
	}

	public IDisposable BeginScope()
	{
		return _ScopeToken = new SessionScopeToken(this);
	}

	public PseudoEventProvider CurrentLocation => _LocationProvider;

	public int EvaluationEpoch
	{
		get
		{
			return _EvaluationEpoch;
		}
		private set
		{
			_EvaluationEpoch = value;
		}
	}

	public IAnnotationLoader SystemProfile => SessionController.Annotations;
	/// <summary>The annotations of the recorded session's events (comments, evaluated memory ranges).</summary>
	public IAnnotationLoader Annotations => SystemProfile;

	/// <summary>
	/// The override evaluator takes precedence. With neither source, the default location is
	/// returned.
	/// </summary>
	public SourceLocationInfo ResolveLocationInfo(TypeInfo a)
	{
		var evaluator = _OverrideEvaluator;
		if (evaluator != null)
			return evaluator.TryGetValue(a).GetValueOrDefault();
		return (_TargetSession?.Recorder?.GetSourceLocation(a)).GetValueOrDefault();
	}

	public ExpressionValue2 GetValueDetails(DebugValue value, FrameLocator locator)
	{
		// Null without a target session or its recorder.
		return _TargetSession?.Recorder?.EvaluateWatch(value, locator);
	}

	public ExpressionValue2 GetTypeDetails(TypeInfo a)
	{
		// Null without a target session or its recorder.
		return _TargetSession?.Recorder?.ResolveVariables(a);
	}

	internal void NotifyDataChanged()
	{
		StateChanged?.Invoke(this, new DebugLifecycleEventArgs.DataChanged());
	}

	/// <summary>
	/// Without a target session the method info is the default value.
	/// </summary>
	public ExecutionSnapshot CreateDisassemblyView(DocumentRegistryBase registry, int firstIndex)
	{
		var info = _TargetSession?.BuildSheet(registry) ?? default(DebugInfo.DebugMethodInfo);
		// Event nodes are built from firstIndex onward, from the session controller's recording.
		return new ExecutionSnapshot(SessionController.CreateEventNodes(registry, firstIndex), info);
	}

	/// <summary>
	/// Invalidates the session and counts the change, so it is persisted at session end unless a
	/// stop resets the count first.
	/// </summary>
	private void OnRegisterSetsChanged(object sender, EventArgs e)
	{
		_Session?.Invalidate();
		_RegisterSetChanges++;
	}

	private void OnRecordingStarted(object sender, EventArgs e)
	{
		// A recording started mid-session gets a recorder on the current target session, if there
		// is one.
		_TargetSession?.EnsureRecorder();
	}

	private void OnCallStackPreferencesChanged(PreferenceHolder<CallStackPreferences> sender, PreferenceChangedArgs<CallStackPreferences> e)
	{
		HandleCallStackPreferencesChanged();
	}

	private void OnActiveDocumentChanged(object sender, ValueChangedEventArgs<IActivatable> e)
	{
		// Only activating an IDockableProjectDocument clears the pending refresh.
		if (e.GetNewValue() is IDockableProjectDocument)
			RefreshPending = false;
	}
}
