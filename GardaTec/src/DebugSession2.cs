/*
 * Runs one debug session on a dedicated worker thread. Callers on other threads only record
 * requests in a locked set of pending changes and signal an auto-reset event. On each wake-up the
 * worker snapshots those changes and applies them in a fixed order: engine events, breakpoint
 * updates, background commands, then restart, resume, stop and halt requests. It builds a new
 * stopped-thread context when the session's thread changes, then refreshes pending expressions,
 * stack frames and threads as the step flags ask. Every state change and result goes back to the
 * UI through the dispatcher's Async queue. Begin must be called to start the worker, and Dispose
 * blocks until the worker has returned.
 */
using Dravidor.Core.Tasks;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Debugging;
using DravidorDevTools.Debugging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

internal class DebugSession2 : IDisposable, IDebugSessionHandle, DebuggerEvaluator
{
    /// <summary>
    /// Every result, state change and event raised by the worker is queued through this
    /// dispatcher's Async call, so listeners run on its thread and never on the worker.
    /// </summary>
    private readonly UiDispatcher dispatcher;
    /// <summary>
    /// The status bar queries GetStatusText through this item, and SetState flushes it so the text
    /// is re-read. Calls go through `?.` so they tolerate a null item.
    /// </summary>
    private IFlushable statusItem;
    public readonly DebugSessionManager host;
    private readonly IDebugEngine engine;
    /// <summary>
    /// The step flags the worker applies to each context. SetFlags writes this field without a
    /// lock, and the worker reads it fresh on every pass.
    /// </summary>
    private StepFlags updateFlags;
    private readonly DebugSessionStartMode startMode;
    private readonly Thread workerThread;
    private readonly IPageCollectionSource<WorkspaceLevelDebugPreferences> preferences;
    /// <summary>
    /// Only Invalidate increments this counter. The worker compares its snapshot of the counter
    /// against the value it last applied, which forces a context update even when the flags have
    /// not changed.
    /// </summary>
    private int invalidationCounter;
    private SessionState state;
    /// <summary>
    /// These conditions are evaluated only once, at the first stop whose control status is an
    /// UnresolvedBreakpoint. Each of them must hold for resumeAfterStart to take effect.
    /// </summary>
    private readonly ConditionCollection startConditions;
    private readonly bool resumeAfterStart;
    private bool disposed;
    /// <summary>
    /// Invalidate stores the binding here, and the worker takes it with Interlocked.Exchange. Each
    /// binding is therefore consumed by at most one pass, and the binding's Source flags override
    /// updateFlags for that pass.
    /// </summary>
    private IDocumentBinding pendingBinding;

    public event TypedEventHandler<DebugSession2, SessionEventArgs> StateChanged;

    /// <summary>
    /// The elapsed time shown in the status text is measured from this moment. SetState resets it
    /// on every state change.
    /// </summary>
    private DateTime stateChangeTime = DateTime.Now;
    /// <summary>
    /// PendingChanges is a mutable struct, so every access goes through this field and it is never
    /// copied into a local. The lock object and collections are references, but StopKind,
    /// ResumeKind and the counters would diverge in a copy.
    /// </summary>
    private PendingChanges pending = new PendingChanges();
    /// <summary>
    /// The event starts signalled, so the worker's first WaitOne returns at once and runs the
    /// start-up pass without waiting for a request.
    /// </summary>
    private AutoResetEvent wakeEvent = new AutoResetEvent(true);

    /// <summary>
    /// Subscribes to the engine and queues the existing breakpoints before the worker exists, so
    /// the worker's first snapshot already contains them. The thread is only created here; Begin
    /// starts it.
    /// </summary>
    public DebugSession2(DebugSessionManager host, MainWorkspace mainWorkspace, IDebugEngine engine, StepFlags flags, BreakpointManager3 breakpointManager, DebugSessionStartMode startMode, ConditionCollection startConditions, bool resumeAfterStart)
    {
        // The second argument passed to AddItem is 0. The status bar pulls text from GetStatusText
        // whenever it refreshes the item.
        statusItem = mainWorkspace.StatusBar.AddItem(GetStatusText, 0);
        this.host = host;
        dispatcher = mainWorkspace.ProductVersion;
        this.engine = engine;
        updateFlags = flags;
        this.startMode = startMode;
        this.startConditions = startConditions;
        this.resumeAfterStart = resumeAfterStart;
        // Engine events can arrive on the engine's own thread. OnEngineEvent only queues them
        // under the lock for the worker.
        engine.StateChanged += OnEngineEvent;
        workerThread = new Thread(WorkerThreadBody);
        preferences = mainWorkspace.workspace.GetSettingsSource<WorkspaceLevelDebugPreferences>();
        // Every breakpoint the manager already holds is queued, so the worker resolves all of them
        // in its first pass that has an engine cache.
        foreach (BreakpointManager3.Breakpoint2 breakpoint in breakpointManager.Breakpoints)
            pending.Breakpoints.Add(breakpoint);
        SetState(SessionState.Starting);
    }

    /// <summary>The size of a pointer on the target, as the debug engine reports it; null when it does not know.</summary>
    public int? GetPointerSize() => engine?.GetPointerSize();

    /// <summary>
    /// Most calls reach here through the dispatcher (from PostEvent or from the worker's Async
    /// calls); the constructor calls it directly. The field is written without a lock.
    /// </summary>
    private void SetState(SessionState newState)
    {
        state = newState;
        stateChangeTime = DateTime.Now;
        statusItem?.Flush();
    }

    /// <summary>
    /// Formats the time since the last state change as whole minutes and two-digit seconds: 75
    /// seconds gives "1:15", 3725 seconds gives "62:05". A ReportingSession engine always gets the
    /// replay text, whatever the state.
    /// </summary>
    private StatusText GetStatusText()
    {
        TimeSpan elapsed = DateTime.Now - stateChangeTime;
        string elapsedText = string.Format("{0}:{1:D2}", (int)elapsed.TotalMinutes, elapsed.Seconds);
        if (engine is ReportingSession)
            return new StatusText(Priority.Low, "Replaying existing debug session.");

        switch (state)
        {
            case SessionState.Starting:
                return new StatusText(Priority.Low, "Starting debug session (" + elapsedText + ")...");
            case SessionState.Running:
                return new StatusText(Priority.Low, "Target is running (" + elapsedText + " since last stop)");
            // A stopped target gets medium priority and no timer. Every other state reports low
            // priority with the elapsed time.
            case SessionState.Stopped:
                return new StatusText(Priority.Medium, "Target stopped");
            case SessionState.Ending:
                return new StatusText(Priority.Low, "Ending debug session (" + elapsedText + ")...");
            case SessionState.WaitingForStop:
                return new StatusText(Priority.Low, "Waiting for the target to stop (" + elapsedText + ")...");
            // Idle has no case here, so it produces a default, empty StatusText.
            default:
                return default(StatusText);
        }
    }

    public int? CurrentThreadId => engine.GetCurrentThreadId();

    public bool IsDetached => host.SessionSource == null;

    public void Dispose()
    {
        // The first Join waits up to 500 ms. If the worker is still running, the second Join waits
        // with no limit, so Dispose returns only after the worker has left its body.
        if (!workerThread.Join(500))
            workerThread.Join();
        DisposeHelper.Dispose(ref statusItem);
        // Invalidate and AddPendingExpression check this flag and do nothing once it is set. It is
        // set before the engine and the wake event are released.
        disposed = true;
        engine.StateChanged -= OnEngineEvent;
        ((IDisposable)engine).Dispose();
        // Set on a disposed AutoResetEvent throws ObjectDisposedException. The empty catch in
        // Invalidate absorbs that throw.
        wakeEvent.Dispose();
    }

    /// <summary>
    /// Increments the invalidation counter without a lock and captures the host's active binding.
    /// The worker then re-applies flags on its next pass even when they are unchanged.
    /// </summary>
    internal void Invalidate()
    {
        if (disposed)
            return;
        invalidationCounter++;
        pendingBinding = host.ActiveBinding;
        try
        {
            wakeEvent.Set();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Expressions sit in a HashSet, so an expression queued several times before the worker wakes
    /// is refreshed only once.
    /// </summary>
    internal void AddPendingExpression(ValueNodeBase expression)
    {
        if (disposed)
            return;
        lock (pending.SyncRoot)
        {
            pending.Expressions.Add(expression);
        }
        wakeEvent.Set();
    }

    /// <summary>
    /// Queues on the dispatcher a state update followed by StateChanged, so handlers already see
    /// the new state. A DebugStoppedEvent payload sets Running. Stopped args set Stopped when they
    /// carry a context, or Running when they carry null (the worker had no session).
    /// </summary>
    private void PostEvent(SessionEventArgs args)
    {
        dispatcher.Async(() =>
        {
            if (args is SessionEventArgs.SessionPayloadArgs payloadArgs)
            {
                if (payloadArgs.Payload is DebugLifecycleEventArgs.DebugStoppedEvent)
                    SetState(SessionState.Running);
            }
            else if (args is SessionEventArgs.SessionStoppedArgs stoppedArgs)
            {
                if (stoppedArgs.Info != null)
                    SetState(SessionState.Stopped);
                else
                    SetState(SessionState.Running);
            }
            StateChanged?.Invoke(this, args);
        }, DispatcherPriorityValue.Normal);
    }

    /// <summary>
    /// Runs the whole session. Locals live for the thread's lifetime: the current context, the
    /// flags and invalidation last applied to it, one operation event shared by every context, and
    /// the halt and restart counts already handled. The request counters are cumulative, so a count
    /// larger than the handled one means new requests. Several requests made between two passes
    /// collapse into one action.
    /// </summary>
    private void WorkerThreadBody()
    {
        bool started = false;
        DebugContext context = null;
        StepFlags appliedFlags = StepFlags.None;
        ManualResetEvent operationEvent = new ManualResetEvent(false);
        int handledHaltRequests = 0;
        int handledRestartRequests = 0;
        int appliedInvalidation = 0;
        DebugSessionInfo sessionInfo = null;
        bool startConditionsChecked = false;
        try
        {
            // Creating the target is the first engine call. Its DebugStoppedEvent payload is
            // mapped by PostEvent to the Running state.
            DebuggerService service = engine.CreateTarget();
            PostEvent(new SessionEventArgs.SessionPayloadArgs(new DebugLifecycleEventArgs.DebugStoppedEvent(service)));
            while (true)
            {
                // The event is auto-reset, so several Set calls made before this wait collapse
                // into one pass. TakeChanges then drains everything queued up to now.
                wakeEvent.WaitOne();
                PendingChanges.ExportedState changes = pending.TakeChanges();
                // The counter is read after the snapshot is taken, so an Invalidate that lands
                // between the two is still seen by this pass.
                int invalidation = invalidationCounter;

                // Lifecycle events run before anything else. A detach terminates the engine and
                // returns, and the finally block below still posts DebugStopped. A pause asks the
                // engine to raise a stop of the default kind.
                foreach (SessionEvent sessionEvent in changes.Events ?? Array.Empty<SessionEvent>())
                {
                    if (sessionEvent is SessionEvent.SessionDetached)
                    {
                        engine.Terminate();
                        return;
                    }
                    if (sessionEvent is SessionEvent.SessionPaused)
                        engine.RaiseStopped(default(StopKind));
                }

                // Breakpoint updates are gathered here. Disposing the batch queues one dispatcher
                // call that runs them in order, and it queues nothing when the batch is empty.
                using (ActionBatch actions = new ActionBatch(dispatcher))
                {
                    // The set deduplicates objects named by several BreakpointsChanged events, so
                    // each breakpoint prepares at most one update per pass.
                    HashSet<IBreakpointObject> changedObjects = new HashSet<IBreakpointObject>();
                    foreach (SessionEvent sessionEvent in changes.Events ?? Array.Empty<SessionEvent>())
                    {
                        if (sessionEvent is SessionEvent.BreakpointsChanged breakpointsChanged && breakpointsChanged.ChangedObjects != null)
                            changedObjects.UnionWith(breakpointsChanged.ChangedObjects);
                    }

                    foreach (IBreakpointObject changedObject in changedObjects)
                    {
                        // Only objects owned by a Breakpoint2 are updated. Objects with another
                        // owner or none are skipped.
                        if (changedObject.GetOwner() is BreakpointManager3.Breakpoint2 changedBreakpoint)
                            actions.AddAction(changedBreakpoint.PrepareUpdate());
                    }

                    // Newly queued breakpoints are resolved against one immediate cache. If the
                    // engine returns no cache, they are not applied. TakeChanges has already
                    // removed them from the pending set, so they do not come back in later
                    // snapshots.
                    if (changes.Breakpoints.Length != 0)
                    {
                        using (IFrameCache cache = engine.ResolveBreakpoint(ResolutionFlags.Immediate))
                        {
                            if (cache != null)
                            {
                                foreach (BreakpointManager3.Breakpoint2 newBreakpoint in changes.Breakpoints)
                                    actions.AddAction(newBreakpoint.Apply(cache));
                            }
                        }
                    }
                }

                // The token is the default ContinueToken for every call. The session read here can
                // be null, and the code below checks for that.
                ContinueToken token = default(ContinueToken);
                IDebugSession session = engine.ReadMemory(token);

                // Commands get the context only while it still belongs to the session's current
                // thread. Otherwise they get null: DelegateAction then skips its work, and
                // DeferredOperation finishes with an error status.
                if (context != null && context.ThreadId == session?.GetThreadId())
                {
                    foreach (ContextAction command in changes.BackgroundCommands ?? Array.Empty<ContextAction>())
                        command.Apply(context);
                }
                else
                {
                    foreach (ContextAction command in changes.BackgroundCommands ?? Array.Empty<ContextAction>())
                        command.Apply(null);
                }

                Exception error = null;
                // A new restart overrides any resume mode requested in the same snapshot with
                // Reset. The snapshot is a local copy, so this assignment only affects this pass.
                if (changes.RestartRequestCount > handledRestartRequests)
                {
                    handledRestartRequests = changes.RestartRequestCount;
                    changes.ResumeKind = ResumeMode2.Reset;
                }

                try
                {
                    // The first pass only raises Started, passing whether the session should step
                    // into the program, and then skips the rest of the pass. A resume or stop in
                    // this first snapshot is not acted on. Halt counts still apply later because
                    // the counters are cumulative.
                    if (!started)
                    {
                        started = true;
                        engine.RaiseStarted(startMode == DebugSessionStartMode.StepIntoProgram);
                        continue;
                    }

                    if (changes.ResumeKind.HasValue)
                    {
                        // A resume with no session is dropped: TakeChanges already cleared
                        // ResumeKind, and this pass ends.
                        if (session == null)
                            continue;
                        session.Resume(changes.ResumeKind.Value, null);
                        // The session is re-read after the resume. ContextRefreshed is posted
                        // because PostEvent changes no state for that payload.
                        session = engine.ReadMemory(token);
                        PostEvent(new SessionEventArgs.SessionPayloadArgs(new DebugLifecycleEventArgs.ContextRefreshed()));
                    }
                    else if (changes.StopKind.HasValue)
                    {
                        // TakeChanges never clears StopKind, so once it is set, every later pass
                        // that has no resume request comes back to this branch.
                        dispatcher.Async(() => SetState(SessionState.Ending), DispatcherPriorityValue.Normal);
                        engine.RaiseStopped(changes.StopKind.Value);
                        continue;
                    }

                    // A halt is reached only after a resume, or when neither a resume nor a stop
                    // is pending. Suspend makes the engine stop, and its stop event wakes the loop
                    // again.
                    if (changes.HaltRequestCount > handledHaltRequests)
                    {
                        handledHaltRequests = changes.HaltRequestCount;
                        dispatcher.Async(() => SetState(SessionState.WaitingForStop), DispatcherPriorityValue.Normal);
                        engine.Suspend();
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // A failed step re-reads the session and drops the context. The code below
                    // then builds a new context that carries the error, or posts ErrorOccurred if
                    // there is no session.
                    session = engine.ReadMemory(token);
                    context = null;
                    error = ex;
                }

                if (!startConditionsChecked)
                {
                    // This check runs only until the first stop whose control status is an
                    // UnresolvedBreakpoint. It is never repeated after that.
                    if (session?.GetStopReason()?.GetControlStatus() is UnresolvedBreakpoint)
                    {
                        startConditionsChecked = true;
                        // Resuming needs resumeAfterStart to be true and every condition to be
                        // satisfied. With no conditions the flag alone decides. A condition that
                        // throws is ignored, so it counts as satisfied.
                        bool resume = resumeAfterStart;
                        foreach (ICondition condition in startConditions.Items)
                        {
                            try
                            {
                                if (!condition.IsSatisfied())
                                    resume = false;
                            }
                            catch
                            {
                            }
                        }

                        if (resume)
                        {
                            try
                            {
                                session.Resume(ResumeMode2.Continue, null);
                                session = engine.ReadMemory(token);
                            }
                            catch (Exception ex)
                            {
                                session = engine.ReadMemory(token);
                                context = null;
                                error = ex;
                            }
                        }
                    }
                }

                // A new context is built whenever the session's thread id differs from the
                // context's, including a change from or to null. For example, a context for thread
                // 5 and a session now on thread 7 gives a new context, and a null session gives a
                // null context, which PostEvent maps to Running.
                if (context?.ThreadId != session?.GetThreadId())
                {
                    if (session == null)
                        context = null;
                    else
                        context = new DebugContext(this, dispatcher, session, operationEvent, error, handledRestartRequests);
                    PostEvent(new SessionEventArgs.SessionStoppedArgs(context));
                    // Resetting the applied flags makes the flag comparison below differ for the
                    // new context, unless updateFlags is None, so a fresh context normally
                    // receives a full UpdateFlags.
                    appliedFlags = 0;
                    appliedInvalidation = invalidation;
                }

                // An error with no context is posted on its own. When a context exists, it carries
                // the error itself.
                if (error != null && context == null)
                    PostEvent(new SessionEventArgs.SessionPayloadArgs(new DebugLifecycleEventArgs.ErrorOccurred(error)));

                if (context != null)
                {
                    // Value changes from every expression refreshed in this pass are collected
                    // into one batch.
                    using (ChangeBatch valueChanges = new ChangeBatch(dispatcher))
                    {
                        foreach (ValueNodeBase expression in changes.PendingExpressions)
                        {
                            // Each expression gets its own operation. The operation starts
                            // cancelled when the context is halted or the expression's root is
                            // stale for the current operation id.
                            using (IRunnableOperation operation = context.BeginOperation("Updating " + expression.Name + "...", expression))
                            {
                                if (operation.IsCancelled)
                                    continue;
                                try
                                {
                                    expression.RefreshValue(context.engine, valueChanges, operation, null);
                                }
                                catch (Exception ex)
                                {
                                    operation.HandleError(ex);
                                }
                            }
                        }
                    }

                    StepFlags flags = updateFlags;
                    // A binding, when present, replaces updateFlags with its Source flags for this
                    // update, and the binding is assigned those flags on the UI thread afterwards.
                    IDocumentBinding binding = Interlocked.Exchange(ref pendingBinding, null);
                    if (binding != null)
                        flags = binding.Source;

                    bool invalidated = invalidation > appliedInvalidation;
                    // The context is updated only when the flags differ from those last applied,
                    // an invalidation arrived, or a binding was handed over. Otherwise the pass
                    // ends here.
                    if (appliedFlags == flags && !invalidated && binding == null)
                        continue;

                    context.UpdateFlags(flags);
                    appliedFlags = updateFlags;
                    appliedInvalidation = invalidation;
                    if (binding != null)
                        dispatcher.Async(() => binding.Assign(flags), DispatcherPriorityValue.Normal);
                }
            }
        }
        catch (Exception ex)
        {
            // An exception thrown out of the loop ends the session. The worker tries to raise a
            // stop and then builds session info from the exception. Failures in either step are
            // swallowed so that the finally block still runs.
            try
            {
                engine.RaiseStopped(default(StopKind));
            }
            catch
            {
            }
            try
            {
                sessionInfo = engine.HandleException(ex) ?? new DebugSessionInfo(ex);
            }
            catch
            {
            }
        }
        finally
        {
            // A normal return, such as a detach, leaves no info, so the engine is asked for it
            // with a null exception. DebugStopped is raised directly on the dispatcher without
            // going through PostEvent, so the session state is left as it was.
            try
            {
                if (sessionInfo == null)
                    sessionInfo = engine.HandleException(null);
            }
            catch
            {
            }
            dispatcher.Async(() => StateChanged?.Invoke(this, new SessionEventArgs.SessionPayloadArgs(new DebugLifecycleEventArgs.DebugStopped(sessionInfo))), DispatcherPriorityValue.Normal);
        }
    }

    /// <summary>
    /// This handler can run on the engine's thread. It only queues the event under the lock and
    /// wakes the worker.
    /// </summary>
    private void OnEngineEvent(IDebugEngine sender, SessionEvent sessionEvent)
    {
        lock (pending.SyncRoot)
        {
            pending.Events.Add(sessionEvent);
        }
        wakeEvent.Set();
    }

    /// <summary>
    /// Must be called once before any queued request is processed. Dispose joins this same thread.
    /// </summary>
    public void Begin()
    {
        workerThread.Start();
    }

    /// <summary>
    /// The stop kind stays set after TakeChanges, and a later call replaces it.
    /// </summary>
    public void SetStopKind(StopKind kind)
    {
        lock (pending.SyncRoot)
        {
            pending.StopKind = kind;
        }
        wakeEvent.Set();
    }

    public void RequestRestart()
    {
        lock (pending.SyncRoot)
        {
            // A restart also counts as a halt request: the target halts, and the next pass after
            // the halt resets the resume mode.
            pending.HaltRequests++;
            pending.RestartRequests++;
        }
        wakeEvent.Set();
    }

    public DebugResumeKind? LastResumeKind { get; private set; }

    /// <summary>
    /// LastResumeKind is recorded before the mapping, so an unknown kind is stored even though the
    /// method then throws. A later call replaces a resume the worker has not yet taken.
    /// instructionLevel only changes StepInto and StepOver.
    /// </summary>
    public void Resume(DebugResumeKind kind, bool instructionLevel)
    {
        LastResumeKind = kind;
        lock (pending.SyncRoot)
        {
            ResumeMode2 mode;
            switch (kind)
            {
                case DebugResumeKind.Continue:
                    mode = ResumeMode2.Continue;
                    break;
                case DebugResumeKind.StepInto:
                    mode = instructionLevel ? ResumeMode2.StepIntoInstruction : ResumeMode2.StepInto;
                    break;
                case DebugResumeKind.StepOver:
                    mode = instructionLevel ? ResumeMode2.StepOverInstruction : ResumeMode2.StepOver;
                    break;
                case DebugResumeKind.StepOut:
                    mode = ResumeMode2.StepOut;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
            }
            pending.ResumeKind = mode;
        }
        wakeEvent.Set();
    }

    internal void AddBreakpoint(BreakpointManager3.Breakpoint2 breakpoint)
    {
        lock (pending.SyncRoot)
        {
            pending.Breakpoints.Add(breakpoint);
        }
        wakeEvent.Set();
    }

    /// <summary>
    /// No lock is taken. The worker picks up the new flags on its next pass and compares them
    /// against the flags it last applied.
    /// </summary>
    internal void SetFlags(StepFlags flags)
    {
        updateFlags = flags;
        wakeEvent.Set();
    }

    /// <summary>
    /// Queues a command that sets the current thread's instruction pointer to the address. The
    /// command runs only when the worker has a context for the session's current thread, and
    /// DelegateAction swallows any exception it throws.
    /// </summary>
    public void RequestFrameMemory(AddressExpression address)
    {
        EnqueueCommand(new DelegateAction(context =>
        {
            if (context == null)
                throw new OperationCanceledException();
            context.engine.SetInstructionPointer(context.engine.GetCurrentThread(), address, default(WaitParameters));
        }));
    }

    /// <summary>
    /// Commands run in FIFO order, all together in the next pass, before any resume, stop or halt
    /// taken in that pass.
    /// </summary>
    private void EnqueueCommand(ContextAction command)
    {
        lock (pending.SyncRoot)
        {
            pending.BackgroundCommands.Enqueue(command);
        }
        wakeEvent.Set();
    }

    /// <summary>
    /// The returned object is the queued command itself. It completes on the dispatcher after the
    /// worker runs it. When a payload factory is given, its payload goes to the context's
    /// ValueReady listeners.
    /// </summary>
    internal IDeferredResult<T> EnqueueOperation<T>(string statusText, Func<IDebugSession, IRunnableOperation, T> body, Func<T, IResultPayload> payloadFactory = null)
    {
        DeferredOperation<T> operation = new DeferredOperation<T>(dispatcher, statusText, body, payloadFactory);
        EnqueueCommand(operation);
        return operation;
    }

    internal WatchExpression CreateWatch(WatchExpressionRequest request, IFrameSelector scope, int index)
    {
        return new WatchExpression(this, request, scope, index, null, false);
    }

    /// <summary>
    /// Unlike PostEvent, this raises StateChanged synchronously on the caller's thread and changes
    /// no state. A memory write that reports more than zero bytes calls it.
    /// </summary>
    internal void NotifyReset()
    {
        StateChanged?.Invoke(this, new SessionEventArgs.SessionResetArgs());
    }

    public void RequestHalt()
    {
        lock (pending.SyncRoot)
        {
            pending.HaltRequests++;
        }
        wakeEvent.Set();
    }

    public IDeferredResult<DisassemblyLine> ReadDisassembly(DisassemblyRange range)
    {
        // Each completed disassembly result is also published to ValueReady as a
        // DisassemblyPayload.
        return EnqueueOperation<DisassemblyLine>("Reading disassembly...", (session, operation) => session.Disassemble(range), line => new IResultPayload.DisassemblyPayload(line));
    }

    public IDeferredResult<AddressInfo> ResolveAddress(AddressExpression address, bool includeAll)
    {
        // No payload factory is given, so the result only completes the deferred object and
        // nothing is published to ValueReady.
        return EnqueueOperation<AddressInfo>("Resloving address...", (session, operation) => session.ResolveAddress(address, includeAll));
    }

    public IDeferredResult<BreakpointInfo[]> LoadLineNumbers(SourceRange2[] ranges, LineNumberOptions options)
    {
        // The requested ranges are kept in the payload together with the lines that come back, so
        // listeners can match the lines to their ranges.
        return EnqueueOperation<BreakpointInfo[]>("Loading line numbers...", (session, operation) => session.LoadLineNumbers(ranges, options), lines => new IResultPayload.LineNumbersPayload(ranges, lines));
    }

    public IDeferredResult<ExpressionValue4[]> LoadExpressions(IFrameSelector scope, ExpressionOptions options)
    {
        return EnqueueOperation<ExpressionValue4[]>("Loading expressions...", (session, operation) => session.GetEvaluator().LoadExpressions(scope, options, operation.Status));
    }

    internal IDeferredResult<bool> LoadRegisterValues(RegisterRef target, string name)
    {
        return EnqueueOperation<bool>("Loading register values...", (session, operation) => session.GetEvaluator().LoadRegisterValues(target, name, operation.Status));
    }

    /// <summary>
    /// Three kinds reach StateChanged: a stop carrying a context or null, a lifecycle payload, and
    /// a reset. Only the first two change state, through PostEvent.
    /// </summary>
    public abstract class SessionEventArgs : EventArgs
    {
        protected SessionEventArgs()
        {
        }

        public class SessionStoppedArgs : SessionEventArgs
        {
            public readonly DebugProcess Info;

            public SessionStoppedArgs(DebugProcess info)
            {
                Info = info;
            }
        }

        public class SessionPayloadArgs : SessionEventArgs
        {
            public readonly DebugLifecycleEventArgs Payload;

            public SessionPayloadArgs(DebugLifecycleEventArgs payload)
            {
                Payload = payload;
            }
        }

        public class SessionResetArgs : SessionEventArgs
        {
        }
    }

    /// <summary>
    /// Requests waiting for the worker. Queued items are cleared by TakeChanges. StopKind and the
    /// two counters are never cleared, so the counters only grow and the worker compares them with
    /// the counts it has already handled.
    /// </summary>
    private struct PendingChanges
    {
        public readonly object SyncRoot;
        public List<SessionEvent> Events;
        public StopKind? StopKind;
        public HashSet<BreakpointManager3.Breakpoint2> Breakpoints;
        public HashSet<ValueNodeBase> Expressions;
        public ResumeMode2? ResumeKind;
        public Queue<ContextAction> BackgroundCommands;
        public int HaltRequests;
        public int RestartRequests;

        /// <summary>
        /// This parameterless struct constructor runs for the `new PendingChanges()` initializer of
        /// the field, which creates the lock object and empty collections.
        /// </summary>
        public PendingChanges()
        {
            RestartRequests = 0;
            SyncRoot = new object();
            Events = new List<SessionEvent>();
            StopKind = null;
            Breakpoints = new HashSet<BreakpointManager3.Breakpoint2>();
            Expressions = new HashSet<ValueNodeBase>();
            ResumeKind = null;
            BackgroundCommands = new Queue<ContextAction>();
            HaltRequests = 0;
        }

        /// <summary>
        /// Copies everything into arrays under the lock, so the worker reads the snapshot without
        /// holding the lock. It clears the breakpoints, events, expressions, commands and
        /// ResumeKind, but keeps StopKind and the counters.
        /// </summary>
        public ExportedState TakeChanges()
        {
            lock (SyncRoot)
            {
                ExportedState result = new ExportedState(Breakpoints.ToArray(), Events.ToArray(), StopKind, ResumeKind, BackgroundCommands.ToArray(), Expressions.ToArray(), HaltRequests, RestartRequests);
                Breakpoints.Clear();
                Events.Clear();
                Expressions.Clear();
                ResumeKind = null;
                BackgroundCommands.Clear();
                return result;
            }
        }

        public record struct ExportedState(BreakpointManager3.Breakpoint2[] Breakpoints, SessionEvent[] Events, StopKind? StopKind, ResumeMode2? ResumeKind, ContextAction[] BackgroundCommands, ValueNodeBase[] PendingExpressions, int HaltRequestCount, int RestartRequestCount);
    }

    /// <summary>
    /// Collects UI-side actions during one worker pass and runs them in a single dispatcher call.
    /// Null actions are ignored, and an action that throws does not stop the ones after it.
    /// </summary>
    private class ActionBatch : IDisposable
    {
        private readonly UiDispatcher dispatcher;
        private readonly List<Action> actions = new List<Action>();

        public ActionBatch(UiDispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public void AddAction(Action action)
        {
            if (action != null)
                actions.Add(action);
        }

        public void Dispose()
        {
            if (actions.Count == 0)
                return;
            // Disposing an empty batch queues nothing. Otherwise the list is run later on the
            // dispatcher.
            dispatcher.Async(RunActions, DispatcherPriorityValue.Normal);
        }

        private void RunActions()
        {
            foreach (Action action in actions)
            {
                try
                {
                    action();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// A HashSet, so adding the same condition twice keeps one entry. Items returns a fresh array
    /// on each access.
    /// </summary>
    public class ConditionCollection : SessionOptions
    {
        private readonly HashSet<ICondition> conditions = new HashSet<ICondition>();

        public void Add(ICondition condition)
        {
            conditions.Add(condition);
        }

        public ICondition[] Items => conditions.ToArray();

        public bool HasItems => conditions.Count > 0;
    }

    /// <summary>
    /// The stack frames of one thread. Frames load in batches on the worker and are published to
    /// the UI by ApplyFrames, tagged with a load version. Per-frame details are resolved on request
    /// through SetFrameFlags.
    /// </summary>
    private class StackFrameList : NotifyPropertyChangedImpl, DebugThread
    {
        private readonly DebugSession2 owner;
        private readonly UiDispatcher dispatcher;
        private FrameFlags[] frameFlags;
        private StackFrameItem[] frames;
        private bool framesLoaded;
        private bool lastFullUnwind;
        private bool resolutionRequested;
        private bool lastInlineFrames;
        /// <summary>
        /// loadVersion is bumped on the worker for each new load. appliedVersion is the version
        /// whose frames the UI currently shows.
        /// </summary>
        private int loadVersion;
        private int appliedVersion;
        private bool reloadRequested;

        public IThread Thread { get; private set; }

        public IThreadRegisters Registers { get; set; }

        public StackFrameList(DebugSession2 owner, UiDispatcher dispatcher, IThread thread, FrameInfo[] initialFrames)
        {
            this.owner = owner;
            this.dispatcher = dispatcher;
            Thread = thread;
            frames = CreateItems(initialFrames);
        }

        public IStackFrame[] StackFrames => frames;

        public int Revision { get; private set; }

        public event EventHandler<ChildrenEventArgs<IStackFrame>> FramesChanged;
        public event EventHandler StatusChanged;

        public StatusReport Status { get; private set; }

        public IResolutionResult Resolution { get; private set; }

        /// <summary>
        /// Decides whether to call LoadFrames. LoadFrames itself reloads only when nothing is
        /// loaded yet or the inline or full-unwind options changed; otherwise it returns the
        /// current frames. ReloadCurrentThread counts only for the current thread. Thread
        /// resolution runs at most once until SetThread clears the flag.
        /// </summary>
        public void Refresh(DebugContext context, StepFlags flags, IRunnableOperation operation, bool isCurrentThread)
        {
            StackFrameItem[] items;
            bool reload = reloadRequested;
            StepFlags reloadMask = isCurrentThread ? (StepFlags.ReloadAll | StepFlags.ReloadCurrentThread) : StepFlags.ReloadAll;
            if ((flags & reloadMask) != 0)
                reload = true;

            if (reload || (flags & (StepFlags.StackFrames | StepFlags.ThreadFrames)) != 0)
                items = LoadFrames(context, flags, operation);
            else
                items = frames;

            bool loadFirstFrameDetails = isCurrentThread && (flags & StepFlags.FrameDetails) != 0;
            ResolveFrames(context, operation, items, loadFirstFrameDetails);

            if ((flags & StepFlags.ThreadResolution) != 0 && !resolutionRequested)
            {
                resolutionRequested = true;
                try
                {
                    Resolution = context.engine.ResolveThread(Thread, operation.Status);
                    owner.dispatcher.Async(RaiseStatusChanged, DispatcherPriorityValue.Normal);
                }
                catch (Exception ex)
                {
                    operation.HandleError(ex);
                }
            }
        }

        /// <summary>
        /// Loads frames only when none are loaded or the inline or full-unwind choice changed. The
        /// version captured here lets ApplyFrames tell a newer load from an older one. Partial
        /// results reach the UI at most once a second, and the full list once the enumeration ends.
        /// </summary>
        private StackFrameItem[] LoadFrames(DebugContext context, StepFlags flags, IRunnableOperation operation)
        {
            bool inlineFrames = (flags & StepFlags.InlineFrames) != 0;
            bool fullUnwind = (flags & StepFlags.FullUnwind) != 0;
            StackFrameItem[] loaded = frames;
            Exception error = null;
            if (!framesLoaded || lastInlineFrames != inlineFrames || lastFullUnwind != fullUnwind)
            {
                framesLoaded = true;
                lastFullUnwind = fullUnwind;
                lastInlineFrames = inlineFrames;
                int version = Interlocked.Increment(ref loadVersion);
                loaded = Array.Empty<StackFrameItem>();
                operation.Report("Loading frames...");
                // Status is assigned here on the worker thread, while ReportLoadResult assigns it
                // again later on the dispatcher.
                Status = new StatusReport("Loading stack frames...", -1d);
                int frameLimit = -1;
                try
                {
                    WorkspaceLevelDebugPreferences.StackFramePreferences framePreferences = owner.preferences?.GetCurrent()?.StackFrames ?? new WorkspaceLevelDebugPreferences.StackFramePreferences();
                    int firstBatchSize, nextBatchSize;
                    // The first batch is at least 5 frames. With IncrementalBatchSize 3 the
                    // batches are 5, 3, 3 and so on; with 10 they are 10, 10 and so on. A size of
                    // 0 or less loads everything in one request.
                    if (framePreferences.IncrementalBatchSize > 0)
                    {
                        firstBatchSize = Math.Max(5, framePreferences.IncrementalBatchSize);
                        nextBatchSize = framePreferences.IncrementalBatchSize;
                    }
                    else
                        firstBatchSize = nextBatchSize = int.MaxValue;

                    DateTime lastPublished = DateTime.Now;
                    List<StackFrameItem> result = new List<StackFrameItem>();
                    using (IFrameEnumerator enumerator = context.engine.EnumerateFrames(operation.Status, Thread, new FrameRequest(fullUnwind ? UnwindMode.Full : default(UnwindMode), inlineFrames)))
                    {
                        while (!enumerator.IsFinished())
                        {
                            // With TotalFrameLimit 12 and batches 5, 3, 3, the fourth request
                            // shrinks to min(3, 1) = 1 frame, giving 12. The next loop iteration
                            // records frameLimit 12 only if the enumerator is not finished yet; an
                            // enumeration that ends at exactly 12 frames leaves frameLimit at -1.
                            int count = result.Count == 0 ? firstBatchSize : nextBatchSize;
                            if (framePreferences.TotalFrameLimit > 0)
                            {
                                if (framePreferences.TotalFrameLimit <= result.Count)
                                {
                                    frameLimit = result.Count;
                                    break;
                                }
                                count = Math.Min(count, framePreferences.TotalFrameLimit - result.Count);
                            }

                            FrameInfo[] batch = enumerator.Next(count);
                            // An empty or null batch ends the load even when the enumerator does
                            // not report that it is finished.
                            if (DataExtensions.IsNullOrEmpty(batch))
                                break;
                            // Cancellation is raised as an exception, which lands in the catch
                            // below. Any frames already collected stay in the loaded array.
                            if (operation.IsCancelled)
                                throw new OperationCanceledException();

                            result.AddRange(CreateItems(batch));
                            loaded = result.ToArray();
                            Status = new StatusReport(string.Format("Loading stack frames ({0} done)...", loaded.Length), -1d);
                            // At most one partial result a second goes to the UI.
                            if ((DateTime.Now - lastPublished).TotalMilliseconds >= 1000)
                            {
                                lastPublished = DateTime.Now;
                                var partial = loaded;
                                owner.dispatcher.Async(() => ApplyFrames(partial, version), DispatcherPriorityValue.Normal);
                            }
                        }
                    }
                    // The whole list goes to the UI once the enumeration ends.
                    var complete = loaded;
                    owner.dispatcher.Async(() => ApplyFrames(complete, version), DispatcherPriorityValue.Normal);
                    Status = null;
                }
                catch (Exception ex)
                {
                    error = ex;
                    operation.HandleError(ex);
                }
                finally
                {
                    // Runs after both a completed and a failed load, so the UI always gets a final
                    // status and a Completed notification.
                    dispatcher.Async(() => ReportLoadResult(loaded, error, frameLimit), DispatcherPriorityValue.Normal);
                }
            }
            return loaded;
        }

        /// <summary>
        /// Resolves frames only when the current thread wants first-frame details or per-frame
        /// flags were set through SetFrameFlags. The first exception stops the loop and is reported
        /// once through the operation.
        /// </summary>
        private void ResolveFrames(DebugContext context, IRunnableOperation operation, StackFrameItem[] items, bool loadFirstFrameDetails)
        {
            try
            {
                ulong? bottomFrameBase = null;
                if (loadFirstFrameDetails || frameFlags != null)
                {
                    for (int i = 0; i < items?.Length; i++)
                    {
                        FrameFlags itemFlags = frameFlags == null ? default(FrameFlags) : DataExtensions.TryGet(frameFlags, i);
                        // The bottom frame's base is computed at most once per call, from the last
                        // item, and only when some frame asks for a stack offset. For example, a
                        // bottom base of 0x1000 and a frame stack pointer of 0xF40 give an offset
                        // of 0xC0, which is 192.
                        if ((itemFlags & FrameFlags.StackOffset) != 0 && !bottomFrameBase.HasValue)
                            bottomFrameBase = items.LastOrDefault()?.Resolve(FrameFlags.Frame, context, operation, dispatcher, bottomFrameBase)?.Location.FrameBase;

                        if (loadFirstFrameDetails && i == 0)
                            itemFlags |= FrameFlags.Details;

                        items[i].Resolve(itemFlags, context, operation, dispatcher, bottomFrameBase);
                    }
                }
            }
            catch (Exception ex)
            {
                operation.HandleError(ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread. A different version treats the current frames as empty, so a new
        /// load replaces them entirely. Within one version, a result shorter than the frames
        /// already shown is ignored, and the frames past the old count are announced as Appended.
        /// </summary>
        private void ApplyFrames(StackFrameItem[] loaded, int version)
        {
            if (appliedVersion != version || frames == null)
                frames = Array.Empty<StackFrameItem>();

            int previousCount = frames.Length;
            if (loaded.Length < previousCount)
                return;

            appliedVersion = version;
            frames = loaded;
            OnPropertyChanged("StackFrames");

            EventHandler<ChildrenEventArgs<IStackFrame>> handler = FramesChanged;
            if (handler == null)
                return;

            // Only the frames beyond the previous count are passed, with the previous count as
            // their start index. For example, 20 frames shown and 35 loaded gives 15 frames
            // starting at index 20.
            IStackFrame[] added = DataExtensions.Slice(loaded, previousCount, int.MaxValue);
            handler(this, new ChildrenEventArgs<IStackFrame>(added, previousCount, FrameChangeKind.Appended));
        }

        /// <summary>
        /// Chooses the final status: an error first, then the frame limit, then an empty UI-side
        /// frame list, then success. The success text counts the loaded array. The limit case and
        /// the empty case use the same non-success report type.
        /// </summary>
        private void ReportLoadResult(StackFrameItem[] loaded, Exception error, int frameLimit)
        {
            if (error != null)
                Status = new StatusReport(error);
            else if (frameLimit > 0)
                Status = new StatusReport((Dravidor.Core.StatusReportType)2, string.Format("Reached the configured limit of {0} frames", frameLimit), null);
            else if (DataExtensions.IsNullOrEmpty(frames))
                Status = new StatusReport((Dravidor.Core.StatusReportType)2, "Could not load any stack frames", null);
            else
                Status = new StatusReport(Dravidor.Core.StatusReportType.Success, (loaded?.Length ?? 0) == 1 ? "Loaded 1 stack frame" : $"Loaded {loaded?.Length ?? 0} stack frames", null);

            // Listeners get a Completed notification with no items and the loaded count, after
            // every load, including a failed one.
            FramesChanged?.Invoke(this, new ChildrenEventArgs<IStackFrame>(null, loaded.Length, FrameChangeKind.Completed));
        }

        private StackFrameItem[] CreateItems(FrameInfo[] frameInfos)
        {
            return DataExtensions.ArraySelect(frameInfos, frame => new StackFrameItem(this, frame));
        }

        /// <summary>
        /// Clears the loaded and resolution flags and bumps Revision, so the next refresh loads
        /// frames for the new thread and resolves it again.
        /// </summary>
        internal void SetThread(IThread thread)
        {
            framesLoaded = false;
            resolutionRequested = false;
            Revision++;
            Thread = thread;
        }

        /// <summary>
        /// Has no effect once frames are loaded. Otherwise it marks a reload and invalidates the
        /// session, so the worker updates the context even when the flags have not changed.
        /// </summary>
        public void RequestRefresh()
        {
            if (framesLoaded)
                return;
            reloadRequested = true;
            owner.Invalidate();
        }

        /// <summary>
        /// The flags apply by frame index. ResolveFrames reads them on the worker's next update,
        /// which Invalidate triggers.
        /// </summary>
        public void SetFrameFlags(FrameFlags[] flags)
        {
            frameFlags = flags;
            owner.Invalidate();
        }

        private void RaiseStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// One frame and the parts of it already resolved. loadedFlags records what has been
        /// fetched, so repeated requests skip work that is already done.
        /// </summary>
        private class StackFrameItem : IStackFrame
        {
            private readonly StackFrameList frameList;
            private FrameFlags loadedFlags;
            private string[] symbolPaths;

            public override string ToString()
            {
                // The thread id comes from the list's Registers. ThreadList sets Registers, and
                // StackFrameList's constructor does not.
                return string.Format("T={0}, #{1}", frameList.Registers.GetThreadId(), Source.Index);
            }

            public StackFrameItem(StackFrameList frameList, FrameInfo source)
            {
                this.frameList = frameList;
                Source = source;
            }

            public FrameInfo Source { get; }

            public IFrameVariables ResolvedFrame { get; private set; }

            public int? StackOffset { get; private set; }

            public event EventHandler<FrameChangedArgs> Changed;

            /// <summary>
            /// Resolves only the flags not loaded yet and returns the cached frame when there are
            /// none. Symbol paths are compared by reference, and a changed array drops Details so
            /// they are fetched again. Listeners get a Changed notification with the mask of newly
            /// loaded parts, on the dispatcher.
            /// </summary>
            internal IFrameVariables Resolve(FrameFlags flags, DebugContext context, IRunnableOperation operation, UiDispatcher dispatcher, ulong? bottomFrameBase)
            {
                string[] paths = frameList.owner.host.Services.GetSymbolPaths();
                if (paths != symbolPaths)
                {
                    loadedFlags &= ~FrameFlags.Details;
                    symbolPaths = paths;
                }

                FrameFlags changes = flags & ~loadedFlags;
                if (changes == 0)
                    return ResolvedFrame;

                // Either Frame or StackOffset needs the frame variables. They are merged into any
                // earlier result and recorded as Frame.
                if ((changes & (FrameFlags.Frame | FrameFlags.StackOffset)) != 0)
                {
                    ResolvedFrame = IFrameVariables.Merge(ResolvedFrame, context.engine.GetFrameVariables(operation.Status, Source.Handle, flags));
                    loadedFlags |= FrameFlags.Frame;
                }

                if ((changes & FrameFlags.StackOffset) != 0)
                {
                    // The offset is the bottom frame's base minus this frame's stack pointer, cast
                    // to int. StackOffset is marked loaded even when no offset could be computed,
                    // so it is not requested again.
                    if (bottomFrameBase.HasValue)
                    {
                        ulong? stackPointer = ResolvedFrame?.Location?.StackPointer;
                        if (stackPointer.HasValue)
                            StackOffset = (int)(bottomFrameBase.Value - stackPointer.Value);
                    }
                    loadedFlags |= FrameFlags.StackOffset;
                }

                if ((changes & FrameFlags.Details) != 0)
                {
                    // Details are fetched with the symbol paths read at the start of this call,
                    // and those same paths decide the next reload.
                    Details = context.engine.GetEvaluator().GetFrameDetails(Source.Handle, paths, operation.Status);
                    loadedFlags |= FrameFlags.Details;
                }

                dispatcher.Async(() => Changed?.Invoke(this, new FrameChangedArgs(changes)), DispatcherPriorityValue.Normal);
                return ResolvedFrame;
            }

            public IFrameDetails Details { get; private set; }
        }
    }

    /// <summary>
    /// Threads of one stopped context, built once per context. The context's own frame list comes
    /// first, and every other thread gets its own list and registers.
    /// </summary>
    private class ThreadList : NotifyPropertyChangedImpl, IThreadList
    {
        private readonly DebugSession2 owner;
        private UiDispatcher dispatcher;
        private readonly StackFrameList currentThread;
        private bool loaded;
        private StackFrameList[] threadLists;

        public ThreadList(DebugSession2 owner, UiDispatcher dispatcher, StackFrameList currentThread)
        {
            this.owner = owner;
            this.dispatcher = dispatcher;
            this.currentThread = currentThread;
        }

        public DebugThread[] Threads { get; private set; }

        public event EventHandler ThreadsChanged;

        /// <summary>
        /// Thread enumeration happens once per instance. If it throws, loaded stays true and the
        /// list stays null, so later refreshes do nothing. Every list is then refreshed as a
        /// non-current thread, including the current one, which UpdateFlags has already refreshed
        /// as current.
        /// </summary>
        public void Refresh(DebugContext context, StepFlags flags, IRunnableOperation operation)
        {
            if (!loaded)
            {
                loaded = true;
                operation.Report("Loading threads...");
                try
                {
                    IThread[] threads = context.engine.GetThreads(operation.Status);
                    List<StackFrameList> lists = new List<StackFrameList> { currentThread };
                    if (threads == null)
                        threads = Array.Empty<IThread>();

                    foreach (IThread thread in threads)
                    {
                        StackFrameList list;
                        // The engine's thread that matches the current one replaces the list's
                        // IThread through SetThread, which forces its frames to reload.
                        if (thread.IsSameAs(currentThread.Thread))
                        {
                            currentThread.SetThread(thread);
                            list = currentThread;
                        }
                        else
                        {
                            list = new StackFrameList(owner, dispatcher, thread, null);
                            lists.Add(list);
                        }
                        list.Registers = context.engine.GetRegisters(thread, operation.Status);
                    }

                    threadLists = lists.ToArray();
                    // Threads is assigned on the dispatcher, so UI readers never see a half-built
                    // array.
                    dispatcher.Async(PublishThreads, DispatcherPriorityValue.Normal);
                }
                catch (Exception ex)
                {
                    operation.HandleError(ex);
                }
            }

            foreach (StackFrameList list in threadLists ?? Array.Empty<StackFrameList>())
                list.Refresh(context, flags, operation, false);
        }

        private void PublishThreads()
        {
            Threads = threadLists;
            ThreadsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Gives memory and symbol access to the UI. Every call becomes a deferred operation that runs
    /// through the session's command queue while the target is stopped.
    /// </summary>
    private class TargetAccessor : IMemoryReader, DebuggerEvaluator
    {
        private readonly DebugSession2 owner;

        public TargetAccessor(DebugSession2 owner)
        {
            this.owner = owner;
        }

        public int? CurrentThreadId => owner.CurrentThreadId;

        public int? GetPointerSize() => owner.GetPointerSize();

        public IDeferredResult<LocationInfo> QueryLocation(AddressExpression address, LocationQueryOptions options)
        {
            return owner.EnqueueOperation<LocationInfo>("Querying location information...", (session, operation) => session.GetEvaluator().QueryLocation(address, options, operation.Status));
        }

        public IDeferredResult<AddressInfo> ResolveAddress(AddressExpression address, bool includeAll = false)
        {
            return owner.ResolveAddress(address, includeAll);
        }

        /// <summary>
        /// Asks the engine where the code at the address is: its symbol and source line (the
        /// engine's location query), summarized for the disassembly page.
        /// </summary>
        public IDeferredResult<DisassemblyResult> BeginDisassembly(AddressExpression address, DisassemblyContents contents)
        {
            return owner.EnqueueOperation<DisassemblyResult>("Looking up the code location...", (session, operation) =>
            {
                LocationInfo location = session.GetEvaluator().QueryLocation(address, LocationQueryOptions.All, operation.Status);
                return new CodeLocationSummary(location, address);
            });
        }

        /// <summary>The code location the engine reported, as the disassembly page shows it.</summary>
        private class CodeLocationSummary : DisassemblyResult
        {
            private readonly LocationInfo location;
            private readonly AddressExpression requested;

            /// <summary>
            /// The location can be null, and GetSummary then falls back to the requested address.
            /// </summary>
            public CodeLocationSummary(LocationInfo location, AddressExpression requested)
            {
                this.location = location;
                this.requested = requested;
            }

            /// <summary>For example "main in main.c:12", "main", "main.c:12", or the requested address.</summary>
            public string GetSummary()
            {
                string symbol = location?.Symbol;
                string source = location != null && location.Source.IsValid ? location.Source.ToString() : null;
                if (symbol != null && source != null)
                    return symbol + " in " + source;
                // Uses the symbol, then the source, then the requested address, taking the first
                // one present.
                return symbol ?? source ?? requested?.ToString();
            }

            public ulong? GetAddress() => location?.Address?.Address;

            /// <summary>The engine's location query does not name memory regions.</summary>
            public string GetMemoryRegion() => null;
        }

        public IDeferredResult<IMemoryResult> ReadMemory(AddressExpression address, int size, ReadOptions options)
        {
            return owner.EnqueueOperation<IMemoryResult>("Reading memory...",
                (session, operation) => session.ReadMemory(address, size, options, operation.Status),
                result => new IResultPayload.MemoryPayload(result.GetAddress(), result.GetData(), size, false));
        }

        /// <summary>
        /// resolved is captured by the body and filled by the write through ref. The payload
        /// factory runs after the body, so the payload carries that resolved address. A write that
        /// reports more than zero bytes raises a session reset.
        /// </summary>
        public IDeferredResult<int> WriteMemory(AddressExpression address, byte[] data, ReadOptions options)
        {
            AddressInfo resolved = null;
            IDeferredResult<int> write = owner.EnqueueOperation<int>("Writing memory...",
                (session, operation) => session.WriteMemory(address, data, options, ref resolved, operation.Status),
                written => new IResultPayload.MemoryPayload(resolved, data, written, true));
            return AsyncExtensions.OnCompleted(write, written =>
            {
                if (written > 0)
                    owner.NotifyReset();
            });
        }
    }

    /// <summary>
    /// The state of one stop on one thread. It owns the frame and thread lists and admits one
    /// operation at a time. The shared operation event serves as the wait handle for engine calls,
    /// and setting it cancels the running call.
    /// </summary>
    private class DebugContext : NotifyPropertyChangedImpl, IResultSink, DebugProcess, IRestartCounter
    {
        private readonly UiDispatcher dispatcher;
        public readonly IDebugSession engine;
        private readonly ManualResetEvent operationEvent;
        private readonly Exception error;
        private readonly ThreadList threads;
        private readonly StackFrameList frames;
        private ContextOperation currentOperation;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Starts at -1 and changes only through SetOperationId. BeginOperation and SetOperationId
        /// check expressions against it for staleness.
        /// </summary>
        private int operationId = -1;

        public bool IsHalted { get; private set; }

        public int ThreadId { get; }

        public BreakpointBinding Breakpoint { get; }

        public IExpressionFilter ExpressionFilter { get; }

        public ulong? InstructionPointer => engine.GetInstructionPointer();

        public int RestartCount { get; }

        public DebugThread Frames => frames;

        public IThreadList Threads => threads;

        public event EventHandler Changed;

        public IRunningTask RunningTask => currentOperation?.Task2;

        public IMemoryReader Symbols { get; }

        public IControlStatus ModuleInfo { get; }

        /// <summary>
        /// Reads the stop reason once: its control status becomes ModuleInfo. An ExtendedFrame stop
        /// also supplies the breakpoint, which is told it was hit, and the expression filter. The
        /// frame list starts with the current frame only.
        /// </summary>
        public DebugContext(DebugSession2 owner, UiDispatcher dispatcher, IDebugSession engine, ManualResetEvent operationEvent, Exception error, int restartCount)
        {
            ThreadId = engine.GetThreadId();
            RestartCount = restartCount;
            this.dispatcher = dispatcher;
            this.engine = engine;
            this.operationEvent = operationEvent;
            this.error = error;
            ModuleInfo = engine.GetStopReason()?.GetControlStatus();
            if (engine.GetStopReason() is StopReason.ExtendedFrame extendedFrame)
            {
                Breakpoint = extendedFrame.GetBreakpoint()?.GetOwner() as BreakpointManager3.Breakpoint2;
                (Breakpoint as BreakpointManager3.Breakpoint2)?.NotifyHit();
                ExpressionFilter = extendedFrame.GetExpressionFilter();
            }
            frames = new StackFrameList(owner, dispatcher, engine.GetCurrentThread(), new FrameInfo[] { engine.GetCurrentFrame() });
            threads = new ThreadList(owner, dispatcher, frames);
            // Resetting here clears a cancel signal left by the previous context, which shares
            // this event.
            operationEvent.Reset();
            Symbols = new TargetAccessor(owner);
        }

        public override string ToString()
        {
            return engine.ToString();
        }

        /// <summary>
        /// The current thread's frames always refresh. The other threads refresh only when thread,
        /// thread-frame or register flags are present. A cancelled operation skips both.
        /// </summary>
        public void UpdateFlags(StepFlags flags)
        {
            using (IRunnableOperation operation = BeginOperation("Updating context...", null))
            {
                if (operation.IsCancelled)
                    return;
                frames.Refresh(this, flags, operation, true);
                if ((flags & (StepFlags.ThreadRegisters | StepFlags.ThreadFrames | StepFlags.Threads)) != 0)
                    threads.Refresh(this, flags, operation);
            }
        }

        /// <summary>
        /// A null value halts the context for good, and every later operation starts cancelled. A
        /// non-null value cancels only the running operation whose filter is that same value.
        /// </summary>
        public void Halt(DebugValue value)
        {
            lock (syncRoot)
            {
                if (value == null)
                    IsHalted = true;
                currentOperation?.Complete(value);
            }
        }

        /// <summary>
        /// Records the id and cancels the running operation if its expression's root is stale for
        /// that id.
        /// </summary>
        public void SetOperationId(int id)
        {
            lock (syncRoot)
            {
                operationId = id;
                if (currentOperation?.Filter?.RootExpression?.IsStale(id) ?? false)
                    currentOperation.Complete(null);
            }
        }

        /// <summary>
        /// Replaces the current operation. The shared event is set when the new operation starts
        /// cancelled, so engine waits return at once, and reset otherwise. Changed is raised on the
        /// dispatcher.
        /// </summary>
        public IRunnableOperation BeginOperation(string statusText, ValueNodeBase expression = null)
        {
            lock (syncRoot)
            {
                bool cancelled = IsHalted;
                if (expression != null && (expression.RootExpression?.IsStale(operationId) ?? false))
                    cancelled = true;

                if (cancelled)
                    operationEvent.Set();
                else
                    operationEvent.Reset();

                currentOperation = new ContextOperation(statusText, this, operationEvent, cancelled, expression);
                dispatcher.Async(RaiseChanged, DispatcherPriorityValue.Normal);
                return currentOperation;
            }
        }

        /// <summary>
        /// Builds the payload only when there are listeners, and a null payload is not raised.
        /// </summary>
        internal void PublishResult<T>(T result, Func<T, IResultPayload> payloadFactory)
        {
            if (ValueReady != null)
            {
                IResultPayload payload = payloadFactory?.Invoke(result);
                if (payload != null)
                    ValueReady?.Invoke(this, payload);
            }
        }

        public event TypedEventHandler<IResultSink, IResultPayload> ValueReady;

        private void RaiseChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Exactly one operation of the context is current at a time. It ends by Dispose or is
        /// cancelled by Complete, and WaitParameters passes the shared event to engine calls.
        /// </summary>
        private class ContextOperation : IRunnableOperation, IDisposable
        {
            private DebugContext context;
            private readonly OperationStatus operationStatus;

            public IRunningTask Task2 => operationStatus;

            public WaitParameters Status { get; }

            public bool IsCancelled { get; private set; }

            public ValueNodeBase Filter { get; }

            public ContextOperation(string statusText, DebugContext context, WaitHandle waitHandle, bool cancelled, ValueNodeBase filter)
            {
                IsCancelled = cancelled;
                Filter = filter;
                this.context = context;
                operationStatus = new OperationStatus(this);
                if (statusText != null)
                    operationStatus.SetStatus(new StatusReport(statusText, -1d));
                Status = new WaitParameters(waitHandle, default(DateTime));
            }

            public void Dispose()
            {
                // The Exchange makes only the first Dispose do the work. Later calls find a null
                // context and return.
                DebugContext owner = Interlocked.Exchange(ref context, null);
                if (owner == null)
                    return;
                lock (owner.syncRoot)
                {
                    owner.currentOperation = null;
                }
                operationStatus.MarkStopped();
                owner.dispatcher.Async(() => owner.Changed?.Invoke(this, EventArgs.Empty), DispatcherPriorityValue.Normal);
            }

            public void HandleError(Exception ex)
            {
                operationStatus.SetStatus(new StatusReport(ex));
            }

            public void Report(string statusText)
            {
                operationStatus.SetStatus(new StatusReport(statusText, -1d));
            }

            public IRunningTask Task => operationStatus;

            /// <summary>
            /// Ignored after Dispose, when another operation has become current, or when the value
            /// is not this operation's filter. Otherwise it marks the operation cancelled and sets
            /// the shared event.
            /// </summary>
            public void Complete(DebugValue value)
            {
                DebugContext owner = context;
                if (owner == null)
                    return;
                lock (owner.syncRoot)
                {
                    if (owner.currentOperation != this)
                        return;
                    if (value != null && !ReferenceEquals(Filter, value))
                        return;
                    IsCancelled = true;
                    owner.operationEvent.Set();
                }
            }

            /// <summary>
            /// Reports the operation's status text and completion to the UI.
            /// </summary>
            private class OperationStatus : NotifyPropertyChangedImpl, IRunningTask, INotifyPropertyChanged
            {
                private readonly ContextOperation operation;
                private StatusReport statusMessage;

                public bool IsRunning { get; private set; } = true;

                public OperationStatus(ContextOperation operation)
                {
                    this.operation = operation;
                }

                public StatusReport StatusMessage
                {
                    get => statusMessage;
                    private set
                    {
                        statusMessage = value;
                        OnPropertyChanged("StatusMessage");
                    }
                }

                public void SetStatus(StatusReport status)
                {
                    StatusMessage = status;
                }

                public void MarkStopped()
                {
                    IsRunning = false;
                    OnPropertyChanged("IsRunning");
                    OnPropertyChanged("IsCompleted");
                    Finished?.Invoke(this, EventArgs.Empty);
                }

                public bool IsCompleted => !IsRunning;

                /// <summary>The progress of the operation is not measured; only its status text is reported.</summary>
                public Dravidor.GUI.Portable.Controls.Status.ProgressModel Progress => null;

                public event EventHandler Finished;

                /// <summary>
                /// Cancelling goes through Complete with null, so it marks the operation cancelled
                /// and sets the shared event.
                /// </summary>
                public void Cancel()
                {
                    operation.Complete(null);
                }

                /// <summary>
                /// Returns immediately with whether the operation has stopped, whatever time is
                /// passed.
                /// </summary>
                public bool TryWait(int milliseconds)
                {
                    return !IsRunning;
                }
            }
        }
    }

    /// <summary>
    /// One unit of work for the worker, applied once in a pass with the context, or with null when
    /// no context matches the session's thread.
    /// </summary>
    private abstract class ContextAction
    {
        public abstract void Apply(DebugContext context);
    }

    private class DelegateAction : ContextAction
    {
        private readonly Action<DebugContext> action;

        public DelegateAction(Action<DebugContext> action)
        {
            this.action = action;
        }

        /// <summary>
        /// Does nothing without a context, and swallows any exception the action throws.
        /// </summary>
        public override void Apply(DebugContext context)
        {
            if (context == null)
                return;
            try
            {
                action(context);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A request that runs on the worker against a stopped context and completes on the dispatcher.
    /// The caller holds it as a deferred result and can cancel it before or during the run.
    /// </summary>
    private class DeferredOperation<T> : ContextAction, IDeferredResult<T>, IRunningTask, INotifyPropertyChanged
    {
        private readonly UiDispatcher dispatcher;
        private readonly string statusText;
        private readonly Func<IDebugSession, IRunnableOperation, T> body;
        private readonly Func<T, IResultPayload> payloadFactory;
        private T result;
        private bool completed;
        private StatusReport statusMessage;
        private IRunnableOperation runningOperation;
        private bool cancelRequested;
        private readonly object syncRoot = new object();

        public DeferredOperation(UiDispatcher dispatcher, string statusText, Func<IDebugSession, IRunnableOperation, T> body, Func<T, IResultPayload> payloadFactory)
        {
            this.dispatcher = dispatcher;
            this.statusText = statusText;
            this.body = body;
            this.payloadFactory = payloadFactory;
            StatusMessage = new StatusReport(statusText, -1d);
            IsRunning = true;
        }

        public T Result
        {
            get => result;
            private set
            {
                result = value;
                RaisePropertyChanged("Result");
            }
        }

        public bool IsCompleted
        {
            get => completed;
            set
            {
                completed = value;
                RaisePropertyChanged("IsCompleted");
            }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsRunning { get; }

        public StatusReport StatusMessage
        {
            get => statusMessage;
            private set
            {
                statusMessage = value;
                RaisePropertyChanged("StatusMessage");
            }
        }

        public event EventHandler Completed;
        public event EventHandler Finished;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The progress of the operation is not measured; only its status text is reported.</summary>
        public Dravidor.GUI.Portable.Controls.Status.ProgressModel Progress => null;

        /// <summary>
        /// A cancel before the run makes Apply throw OperationCanceledException. During the run it
        /// cancels the context operation.
        /// </summary>
        public void Cancel()
        {
            cancelRequested = true;
            runningOperation?.Task?.Cancel();
        }

        /// <summary>
        /// Defers to the running context operation, otherwise returns IsCompleted.
        /// </summary>
        public bool TryWait(int milliseconds)
        {
            return runningOperation?.Task?.TryWait(milliseconds) ?? IsCompleted;
        }

        /// <summary>
        /// Runs on the worker. The running operation is stored and the cancel flag read under one
        /// lock, so Cancel either sees the running operation or leaves its flag for this check.
        /// Result, publication, IsCompleted and both events always follow on the dispatcher, even
        /// after an error, in which case Result is default.
        /// </summary>
        public override void Apply(DebugContext context)
        {
            T value = default(T);
            try
            {
                if (context == null)
                    throw new Exception("This operation requires the target to be stopped");

                using (IRunnableOperation operation = context.BeginOperation(statusText, null))
                {
                    bool cancel;
                    lock (syncRoot)
                    {
                        runningOperation = operation;
                        cancel = cancelRequested;
                    }
                    if (cancel)
                        throw new OperationCanceledException();

                    value = body(context.engine, operation);
                }
                // On success the status message is cleared. A failure replaces it with the
                // exception's report.
                StatusMessage = null;
            }
            catch (Exception ex)
            {
                StatusMessage = new StatusReport(ex);
            }
            finally
            {
                runningOperation = null;
                dispatcher?.Async(() =>
                {
                    Result = value;
                    try
                    {
                        context?.PublishResult(value, payloadFactory);
                    }
                    catch
                    {
                    }
                    IsCompleted = true;
                    Completed?.Invoke(this, EventArgs.Empty);
                    Finished?.Invoke(this, EventArgs.Empty);
                }, DispatcherPriorityValue.Normal);
            }
        }
    }

    /// <summary>
    /// Only GetStatusText reads these states.
    /// </summary>
    private enum SessionState
    {
        Starting = 0,
        Running = 1,
        WaitingForStop = 2,
        Ending = 3,
        Stopped = 4,
        Idle = 5,
    }
}
