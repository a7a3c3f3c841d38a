/*
 * Coordinates one debugger control session with tool calls. Callers add step flags with Assign,
 * and WaitForStop blocks until the flags it needs are pending, the wait is cancelled or the
 * debugger stops being active. The resume methods send an EventReleaseRequest that continues,
 * steps or restarts the target. Evaluation methods resolve a thread and frame and return a
 * PendingOperation. Completed control steps and tool-call summaries are collected under locks on
 * their own lists, and FinishWatchSession sends them to the owner once, before the first resume or
 * on disposal.
 */
using Dravidor.Core.Tools;
using ObroVex.Debugger;
using DravidorDevTools.Tools.CallableTools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

internal class DebugSessionHandler : ICommandHandler, IDocumentBinding, IDisposable, IToolCallSummarizer
{
    /// <summary>
    /// Synchronizes the thread
    /// </summary>
    private readonly ManualResetEvent _eventSinceEmptyStop = new ManualResetEvent(false);
    /// <summary>
    /// Guards _pendingActions and the reset of _eventSinceEmptyStop, so an Assign cannot set the
    /// event between a waiter's flag check and its reset and then be lost.
    /// </summary>
    private readonly object _lock = new object();
    private readonly DebuggerControlSession _owner;
    private readonly ISessionManager _session;
    private DebugThread _defaultThread;
    private readonly UiDispatcher _test;
    private readonly DateTime _startedThread;
    /// <summary>
    /// Accumulated flags from Assign; only ever OR-ed in, never cleared in this class.
    /// </summary>
    private StepFlags _pendingActions;
    private bool _isDisposed;
    private StepFlags _currentStop;
    private readonly DebugProcess _dispatcher;
    public DebugEventArgs Target2 => _session?.Settings;
    private List<ToolCallRecorder> ToolCalls = new List<ToolCallRecorder>();
    bool _disposed;
    bool IsWatchMessageSuspended;
    string reasoningContent;
    /// <summary>
    /// Control steps kept for the final summary; locked on itself because RecordStep and
    /// FinishWatchSession may run on different threads.
    /// </summary>
    List<IControlStepper> AllLocations = new List<IControlStepper>();
    public DebugSessionHandler(DebuggerControlSession owner, ISessionManager session, UiDispatcher dispatcher)
    {
        _test = dispatcher;
        _startedThread = System.DateTime.Now;
        // Throws unless the constructor runs on the dispatcher's thread; Dispose and both resume
        // methods check the same thing.
        _test.VerifyAccess();
        _dispatcher = new ProcessTarget(session.Session, owner.Status);
        // The initial stop flags; WaitForStop ORs the flags it waits for into them.
        Source = StepFlags.ThreadFrames | StepFlags.StackFrames;
        _session = session;
        _owner = owner;
        LoadThread();
    }
    private void LoadThread()
    {
        // Fills the default thread lazily, so a session with no current thread at construction can
        // still supply one when Assign runs later.
        if (_defaultThread == null)
            _defaultThread = _session.Session?.GetCurrentThread();
    }
    public StepFlags Source
    {
        get => _currentStop;
        private set => _currentStop = value;
    }
    public DebugProcess Target => _dispatcher;
    public bool CanExecute() => false;
    public void Execute()
    {
        // Guards against repeat calls, so SetControl(this, true) runs at most once.
        if (_isDisposed)
            return;
        _isDisposed = true;
        _owner.SetControl(this, true);
    }
    public void Dispose()
    {
        // Flushes the summary before marking disposal, then sets the event so any thread blocked
        // in WaitForStop returns instead of waiting on.
        _test.VerifyAccess();
        FinishWatchSession();
        _disposed = true;
        _eventSinceEmptyStop.Set();
        _owner.SetControl(this, false);
    }

    public void Assign(StepFlags flags)
    {
        LoadThread();
        lock (_lock)
        {
            _pendingActions |= flags;
            _eventSinceEmptyStop.Set();
        }
    }

    /// <summary>
    /// Returns at once if every requested bit is already pending. For example, pending A and
    /// requested A|B gives (A &amp; (A|B)) = A, which is not A|B, so it waits.
    /// </summary>
    public void WaitForStop(StepFlags flags, TaskContext context)
    {
        lock (_lock)
        {
            if ((_pendingActions & flags) == flags)
                return;
            if (_disposed)
                throw new System.ObjectDisposedException("Stop model interceptor");
            _eventSinceEmptyStop.Reset();
            Source |= flags;
        }
        // Called outside the lock so the session work does not hold up Assign.
        _session.Reset();
        using var handles = new ManualResetEvent(false);
        using (context.RegisterCancelCallback(() => handles.Set(), false))
            while (true)
            {
                // Wakes every 500 ms when neither handle is set (WaitTimeout matches no case).
                // Index 0 means flags were assigned or the handler was disposed; index 1 means the
                // context was cancelled.
                switch (WaitHandle.WaitAny(new WaitHandle[] { _eventSinceEmptyStop, handles }, 500))
                {
                    case 0:
                        return;
                    case 1:
                        throw new System.OperationCanceledException();
                }
                // Checked only after a timeout, so an inactive debugger turns an endless wait into
                // an exception.
                if (!_owner.DebuggerState.IsActive)
                    throw new System.InvalidOperationException("Debug session ended unexpectedly");
            }
    }

    internal void ResumeWithKind(ExpressionParser.StepUntilMode resumeScope, ExpressionParser.StopCondition? engineSummary)
    {
        // The summary is flushed before the _disposed check, so a resume after disposal sends
        // nothing but still tries the flush, which is itself guarded to happen once.
        _test.VerifyAccess();
        FinishWatchSession();
        if (_disposed)
            return;

        // Kill sends a release request with no resume kind and the final argument true, the same
        // request RestartTargetCommand produces.
        if (resumeScope == ExpressionParser.StepUntilMode.Kill)
        {
            _session.Apply(new EventReleaseRequest(null, null, true), null);
            return;
        }

        // Only this mode with a stop condition present maps a step kind. Any other kind becomes
        // Continue, and the Asm code type sets the disassembly argument.
        if (resumeScope == ExpressionParser.StepUntilMode.StepOverOneVSSteppingAndReturnLineInfo && engineSummary.HasValue)
        {
            var lineInfo = engineSummary.GetValueOrDefault();
            var step = lineInfo.Kind switch
            {
                ExpressionParser.StopCondition.StepKind.StepInto => Dravidor.IDE.Framework.Debugging.DebugResumeKind.StepInto,
                ExpressionParser.StopCondition.StepKind.StepOver => Dravidor.IDE.Framework.Debugging.DebugResumeKind.StepOver,
                _ => Dravidor.IDE.Framework.Debugging.DebugResumeKind.Continue,
            };
            _session.Apply(new EventReleaseRequest(step, lineInfo.Code == ExpressionParser.StopCondition.CodeType.Asm, false), null);
        }
        else
        {
            _session.Apply(new EventReleaseRequest(Dravidor.IDE.Framework.Debugging.DebugResumeKind.Continue, false, false), null);
        }
    }

    internal void ResumeWithCommand(IToolCallHolder command)
    {
        _test.VerifyAccess();
        FinishWatchSession();
        if (_disposed)
            return;

        // Commands that are neither restart nor resume send nothing.
        if (command is RestartTargetCommand)
        {
            _session.Apply(new EventReleaseRequest(null, null, true), null);
        }
        else if (command is ResumeCommand engineSummary)
        {
            var step = engineSummary.Mode switch
            {
                ResumeCommand.ResumeMode.StepIn => Dravidor.IDE.Framework.Debugging.DebugResumeKind.StepInto,
                ResumeCommand.ResumeMode.StepOut => Dravidor.IDE.Framework.Debugging.DebugResumeKind.StepOut,
                ResumeCommand.ResumeMode.StepOver => Dravidor.IDE.Framework.Debugging.DebugResumeKind.StepOver,
                _ => Dravidor.IDE.Framework.Debugging.DebugResumeKind.Continue,
            };
            _session.Apply(new EventReleaseRequest(step, engineSummary.TranslatedIsDisassembly, false), null);
        }
    }

    private void FinishWatchSession()
    {
        if (_session?.Session != null)
        {
            // The flag makes the notification one-shot; later resumes and Dispose skip it.
            if (IsWatchMessageSuspended)
                return;

            IsWatchMessageSuspended = true;
            var lst = new List<DravidorDevTools.Debugging.Tracing.Annotations.AIControlStepSummary>();
            lock (AllLocations)
                lst.AddRange(AllLocations.Select(p => p.GetControlStep()));

            DravidorDevTools.Debugging.Tracing.Annotations.AIToolCallSummary[] calls;

            lock (ToolCalls)
            {
                calls = ToolCalls.ArraySelect(p => p.Summary);
            }

            _owner.NotifyEvent(_session.Settings, new DebugEventData(lst.ToArray(), calls));
        }
    }

    /// <summary>
    /// Any exception, including a bad index or missing expression, is caught and reported on the
    /// call as failed "error: " text, and null is returned, so callers must handle null.
    /// </summary>
    internal PendingOperation.ExpressionEvaluation EvaluateInFrame(int threadIndex, int frameIndex, ExpressionOptions options, ToolCallBase call)
    {
        try
        {
            var thread = _defaultThread;
            // Zero or negative indexes use the default thread; positive indexes look it up in the
            // session's thread list.
            if (threadIndex > 0)
            {
                thread = _session?.Session?.GetThreadList()?.GetThreads()?.TryGet(threadIndex) ?? throw new System.Exception("Invalid thread index: " + threadIndex);
            }

            if (options is ExpressionOptions.ExpressionList list && list.Expressions.IsNullOrEmpty())
                throw new System.Exception("Missing expression");

            var frames = thread.StackFrames?.ToArray() ?? System.Array.Empty<IStackFrame>();
            // The frame index is checked against a snapshot array of the thread's stack frames,
            // valid from 0 to Length-1.
            if (frameIndex < 0 || frameIndex >= frames.Length)
                throw new System.Exception("Invalid frame index:" + frameIndex);

            var frameRef = frames[frameIndex].Source.Selector ?? throw new System.Exception("Frame lookup failed");
            var results = _session?.QueryResults(frameRef, options);
            // Builds a label for the result. Expressions ["x", "y"] give "x, y"; a Locals request
            // gives "Locals"; other options give "Bulk Evaluation".
            var kind = options is ExpressionOptions.ExpressionList ? string.Join(", ", (options as ExpressionOptions.ExpressionList).Expressions) : options is ExpressionOptions.Locals ? "Locals" : "Bulk Evaluation";
            return new PendingOperation.ExpressionEvaluation(kind, results, this, thread, call, frameIndex);
        }
        catch (Exception e)
        {
            call.CompleteWithText("error: " + e.Message, ToolCompletionStatus.Failed);
            return null;
        }
    }

    /// <summary>
    /// Same thread rule as EvaluateInFrame, but failures are thrown to the caller instead of
    /// reported on a tool call.
    /// </summary>
    internal DebugThread GetThread(int threadIndex)
    {
        if (threadIndex <= 0)
            return _defaultThread;
        var thread = _session?.Session?.GetThreadList()?.GetThreads()?.TryGet(threadIndex);
        return thread ?? throw new Exception("Invalid thread index: " + threadIndex);
    }

    internal PendingOperation.ExpressionEvaluation EvaluateExpression(DebugToolCatalog.EvaluateExpression request, int columnOffset = 0)
    {
        ExpressionCursor cursor = null;
        // A positive offset becomes a one-based cursor: offset 4 puts the cursor at column 5. With
        // offset 0 the cursor stays null.
        if (columnOffset > 0)
        {
            cursor = new ExpressionCursor.AtColumn(columnOffset + 1);
        }
        var threadIndex = request.ThreadIndex;
        var frameIndex = request.FrameIndex;
        var watchExpressionRequest = new ExpressionOptions.ExpressionList(new[] { request.Expression })
        {
            Cursor = cursor,
        };
        return EvaluateInFrame(threadIndex, frameIndex, watchExpressionRequest, request.CallObject);
    }

    internal PendingOperation GetExpressionChildren(DebugToolCatalog.GetExpressionChildren request)
    {
        // The recorded expression id is turned back into a value node through the owner. An
        // unknown id completes the request as failed and returns null.
        var node = _owner.CreateValueFrom(new TypeInfo(request.RecordedExpressionID));
        if (node != null)
        {
            return new PendingOperation.ChildrenLoadOperation(node, request);
        }
        request.CompleteWithText("error: unknown expression id - " + request.RecordedExpressionID, ToolCompletionStatus.Failed);
        return null;
    }

    internal ExpressionValue2 ResolveExpression(DebugValue value, FrameLocator frame)
    {
        ExpressionValue2 result = _owner.CreateValue(value, frame);
        if (result == null)
        {
            return null;
        }
        return result;
    }

    public PendingOperation ReadMemory(DebugToolCatalog.ReadRawMemory request)
    {
        // The byte count is element count times element size: 16 elements of 4 bytes read 64
        // bytes.
        var memory = _session.Session.Symbols.ReadMemory(new AddressExpression.AddressText(request.StartExpression), request.LengthInElements * request.GetElementSizeInBytes(), ReadOptions.None);
        if (memory == null)
        {
            // Even when the read fails and the request is completed as failed, the method still
            // returns a wrapped operation built from the null result.
            request.CompleteWithText("failed to read memory", ToolCompletionStatus.Failed);
        }
        else DebugLog.Trace("Memory");
        return PendingOperation.Wrap(memory, "memory");
    }
    internal void RecordStep(IControlStepper step)
    {
        lock (AllLocations)
        {
            // Adds only finished, non-null steps, and skips a step equal to the last one recorded,
            // so repeated reports of the same step are not stored twice.
            if (step != null && AllLocations.LastOrDefault() != step && step.IsDone())
                AllLocations.Add(step);
        }
    }

    public IToolCallStatus Summarize(DravidorDevTools.Debugging.Tracing.Annotations.AIToolCallSummary summary)
    {
        lock (ToolCalls)
        {
            // The returned recorder lets the caller set the result later; FinishWatchSession reads
            // its Summary when it flushes.
            var tool = new ToolCallRecorder(summary);
            ToolCalls.Add(tool);
            return tool;
        }
    }
    internal class ToolCallRecorder : IToolCallStatus
    {
        DravidorDevTools.Debugging.Tracing.Annotations.AIToolCallSummary _brief;
        public DravidorDevTools.Debugging.Tracing.Annotations.AIToolCallSummary Summary
        {
            get => _brief;
            private set => _brief = value;
        }

        public ToolCallRecorder(DravidorDevTools.Debugging.Tracing.Annotations.AIToolCallSummary summary) => Summary = summary;

        public void SetResult(string result)
        {
            // Reads the summary, sets Result, and stores the copy back, so the change is kept even
            // if the summary type is a value type.
            var br = Summary;
            br.Result = result;
            Summary = br;
        }
    }
    internal void ReportStatus(string text)
    {
        // Does nothing when the session has no settings object.
        _session.Settings?.SetText(text);
    }
}
