/*
 * Automates a debugger run from a parsed script. It binds the script's breakpoints, then loops: it
 * resumes the target, waits for it to stop and takes a status snapshot. It then decides whether
 * the stop belongs to a bound breakpoint, to location matchers or to the final stop condition, and
 * runs the queued task actions. FinalResult is shared state that the termination check and the
 * actions can set; the loop returns it at the start of its next pass. All debugger and session
 * calls are marshalled through the dispatcher. Bound breakpoints are always released in a finally
 * block.
 */
using System;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using DravidorDevTools.Tools;
using DravidorDevTools.Tools.CallableTools;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.Windows;

#pragma warning disable

/// <summary>
/// Holds per-run state, so one instance serves a single RunUntilStopped call and its
/// BoundBreakpoints are emptied when that call ends.
/// </summary>
internal class BreakpointManager2
{
    /// <summary>
    /// Source of the run's configuration: breakpoints, location matchers, tasks, the final stop
    /// condition and the main stepping behavior.
    /// </summary>
    ExpressionParser Program;

    /// <summary>
    /// Every call into the debugger state or a session goes through Invoke on this dispatcher;
    /// waiting on pending operations happens afterwards on the calling thread.
    /// </summary>
    readonly UiDispatcher DebugThreadManager;

    readonly DebuggerControlSession ControlSession;

    /// <summary>
    /// Supplies the current session and swaps in a new one after each resume; a null result from
    /// either call ends the run with a message.
    /// </summary>
    readonly ISnapshotSwapper SnapshotSwapper;
    readonly TaskContext Context;
    readonly DocumentRegistry SourceMgr;

    /// <summary>
    /// Non-null means the run is finished; set by CheckTerminationCondition, StopIf and
    /// StopUnconditionally, and returned at the top of the next loop pass.
    /// </summary>
    string FinalResult;

    /// <summary>
    /// Baseline for the ExpressionValueChanged condition; it is only assigned once, before the
    /// loop, so each later stop is compared against that first value.
    /// </summary>
    ValueInfo lastEvaluatedValue;

    /// <summary>
    /// Keyed by the script breakpoint's Key; only bindings whose debugger breakpoint was actually
    /// created are stored here.
    /// </summary>
    readonly Dictionary<string, BreakpointBinding> BoundBreakpoints = new Dictionary<string, BreakpointBinding>();

    public BreakpointManager2(ExpressionParser program, UiDispatcher dispatcher, DebuggerControlSession controlSession,
        ISnapshotSwapper snapshotSwapper, TaskContext context, DocumentRegistry sourceMgr)
    {
        Program = program;
        DebugThreadManager = dispatcher;
        ControlSession = controlSession;
        SnapshotSwapper = snapshotSwapper;
        Context = context;
        SourceMgr = sourceMgr;
    }

    /// <summary>
    /// Creates one debugger breakpoint per script breakpoint; it must run before the session is
    /// taken so that the first resume can hit them.
    /// </summary>
    void BindingPhase()
    {
        foreach (ExpressionParser.Breakpoint reqBp in this.Program.Breakpoints.Values)
        {
            var path = SourceMgr.FindDocumentByName(reqBp.FilePath);
            if (!path.IsValid)
            {
                // An unresolved file aborts binding. Breakpoints already bound by this call stay
                // in BoundBreakpoints and are released by SignOut in the caller's finally block.
                throw new Exception("Breakpoint " + reqBp.Key + " does not refer to a valid file");
            }

            var info = new BreakpointBinding(reqBp);

            // The binding object is passed as the breakpoint's sink, which lets RunUntilStopped
            // recover it from the stop event and cast it back.
            DebugThreadManager.Invoke(() =>
            {
                var req = new PortableBreakpointRequest.BySourceLocation() { Location = new DebuggerSourceLocation(path, reqBp.Line) };
                global::BreakpointBinding bp = ControlSession.DebuggerState.Breakpoints.CreateBreakpoint(req, info);
                // Disabled breakpoints are still created so that an EnableOtherBreakpoint action
                // can switch them on later.
                if (bp != null && !reqBp.Enabled)
                    bp.SetEnabled(false);

                info.handle = bp;
            });

            // If creation returned null the breakpoint is not recorded, so enable/disable actions
            // naming its key do nothing.
            if (info.handle != null)
            {
                BoundBreakpoints[reqBp.Key] = info;
            }
        }
    }

    /// <summary>
    /// Returns a human-readable reason for the stop; exceptions from binding or evaluation
    /// propagate after the breakpoints are released.
    /// </summary>
    internal string RunUntilStopped()
    {
        DebugSessionHandler session = null;
        try
        {
            BindingPhase();

            session = SnapshotSwapper.Current();
            if (session == null)
            {
                return "Failed to take control of debugger";
            }

            // Only used to emit a log note while taking the snapshot.
            bool hasExceptionFilters = Program.Matchers.Values.Any(m => m is ExpressionParser.LocationMatcher.ExceptionFilter);
            ExpressionParser.StopCondition? condition = Program.FinalCondition;

            // For ExpressionValueChanged, records the expression's value at thread 0, frame 0
            // before any resume so later stops have something to compare against.
            if (condition.HasValue && condition.Value.ResultType == ExpressionParser.StopCondition.SuccessType.ExpressionValueChanged && !string.IsNullOrEmpty(condition.Value.ExpressionText))
            {
                PendingOperation initialEvaluation = null;
                this.DebugThreadManager.Invoke<PendingOperation>(() => initialEvaluation = session.EvaluateExpression(new DebugToolCatalog.EvaluateExpression(new QuietToolCall()) { Expression = condition.Value.ExpressionText, ThreadIndex = 0, FrameIndex = 0 }, 0));
                initialEvaluation?.WaitCompletion(Context);
                var initialResult = initialEvaluation as PendingOperation.ExpressionEvaluation;
                if (initialResult != null)
                    lastEvaluatedValue = initialResult.GetResultValue();
            }

            bool isFirstStep = true;
            while (true)
            {
                if (FinalResult != null)
                {
                    return FinalResult;
                }

                // Run applies only to the first resume; later passes use Continue. Example:
                // MainBehavior Run gives Run, Continue, Continue…; any other mode is used
                // unchanged every pass.
                var stepMode = !isFirstStep && Program.MainBehavior == ExpressionParser.StepUntilMode.Run ? ExpressionParser.StepUntilMode.Continue : Program.MainBehavior;
                this.DebugThreadManager.Invoke(() => { session.ResumeWithKind(stepMode, Program.FinalCondition); });

                // The session after a resume is a new object; the old reference must not be used
                // past this point.
                session = SnapshotSwapper.Replace(Context, session);
                if (session == null)
                {
                    return "Debugger disconnected or task cancelled";
                }

                session.WaitForStop(StepFlags.ContinueOverHardwareBreakpoints, Context);

                IBreakpointSink currentFrame = null;
                // Reads the stop event's sink and the status snapshot in one dispatcher call so
                // both describe the same stop.
                ExecutionSnapshot snapshot = this.DebugThreadManager.Invoke(() =>
                {
                    currentFrame = (session.Target.GetLastStopEvent() as BreakpointStopEvent)?.GetSink();
                    if (hasExceptionFilters)
                        DebugLog.Note("request addresses for each frame");
                    return ControlSession.GetStatus(SourceMgr, int.MaxValue);
                });

                var pendingRuns = new List<BreakpointActionRunner>();

                bool handledByBreakpoint = false;
                // The stop is one of this run's breakpoints only when the sink is a
                // BreakpointBinding created in BindingPhase.
                var hitBinding = currentFrame as BreakpointBinding;
                if (hitBinding != null)
                {
                    // Only breakpoints with a task name count as handled; the hit count and status
                    // message are updated even if the task name is not found in Tasks.
                    string taskName = hitBinding.breakpoint?.TaskName;
                    if (taskName != null)
                    {
                        hitBinding.HitCount++;
                        if (Program.Tasks.TryGetValue(taskName, out ExpressionParser.BreakpointTask task))
                            pendingRuns.Add(new BreakpointActionRunner(this, task, snapshot.GetDebugInfo().CurrentThreadIndex, 0));
                        session.ReportStatus(hitBinding.breakpoint.Message);
                        handledByBreakpoint = true;
                    }
                }

                // A stop not handled by a breakpoint is acceptable only in UntilCondition mode; in
                // other modes the run returns at once, before any matcher runs.
                if (!handledByBreakpoint)
                {
                    if (Program.MainBehavior == ExpressionParser.StepUntilMode.UntilCondition)
                    {
                        // Setting FinalResult here does not end this pass: matchers and queued
                        // actions still run, and the loop returns at its next check.
                        if (CheckTerminationCondition(session, snapshot, out string resultText))
                            FinalResult = resultText;
                    }
                    else
                    {
                        return "Stopped at unexpected location";
                    }
                }

                // Every frame of every thread is tested against every matcher, so one frame can
                // queue several runners; the address passed to IsMatch is always null here.
                for (int threadIndex = 0; threadIndex < (snapshot.GetDebugInfo().Threads?.Length ?? 0); threadIndex++)
                {
                    DebugInfo.SequencePointGroup thread = snapshot.GetDebugInfo().Threads[threadIndex];
                    for (int frameIndex = 0; frameIndex < (thread.Frames?.Length ?? 0); frameIndex++)
                    {
                        DebugInfo.FrameRecord frame = thread.Frames[frameIndex];
                        string fileName = SourceMgr.GetDisplayNameOf(frame.DocumentId);
                        ulong? address = null;
                        foreach (ExpressionParser.LocationMatcher matcher in Program.Matchers.Values)
                        {
                            // TopFrameOnly matchers are considered only for frame 0 of each
                            // thread.
                            if (matcher.Scope != ExpressionParser.LocationMatcher.MatchScope.TopFrameOnly || frameIndex == 0)
                            {
                                if (matcher.TaskName != null && matcher.IsMatch(fileName, frame.Line, frame.FunctionName, address) && Program.Tasks.TryGetValue(matcher.TaskName, out ExpressionParser.BreakpointTask matchedTask))
                                    pendingRuns.Add(new BreakpointActionRunner(this, matchedTask, threadIndex, frameIndex));
                            }
                        }
                    }
                }

                // Runners execute in queue order, breakpoint task first, then matcher tasks by
                // thread and frame.
                foreach (BreakpointActionRunner hit in pendingRuns)
                {
                    hit.Execute(session);
                }

                isFirstStep = false;
            }
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, so created breakpoints
            // do not outlive the run.
            SignOut();
        }
    }

    /// <summary>
    /// Returns true, with the stop reason in resultText, when the configured final condition is met
    /// at this stop.
    /// </summary>
    bool CheckTerminationCondition(DebugSessionHandler session, ExecutionSnapshot snapshot, out string resultText)
    {
        resultText = null;
        var finalResult = this.Program.FinalCondition;
        // With no condition configured, the first stop ends the run.
        if (!finalResult.HasValue)
        {
            resultText = "Step completed (no parameters)";
            return true;
        }

        ExpressionParser.StopCondition condition = finalResult.Value;
        switch (condition.ResultType)
        {
            case ExpressionParser.StopCondition.SuccessType.ExpressionEvaluatesAsTrue:
            case ExpressionParser.StopCondition.SuccessType.ExpressionValueChanged:
                if (string.IsNullOrEmpty(condition.ExpressionText))
                {
                    resultText = "Step completed (no expression)";
                    return true;
                }

                PendingOperation t3 = null;
                // The expression is evaluated in the top frame of the snapshot's current thread.
                this.DebugThreadManager.Invoke<PendingOperation>(() => t3 = session.EvaluateExpression(new DebugToolCatalog.EvaluateExpression(new QuietToolCall()) { Expression = condition.ExpressionText, ThreadIndex = snapshot.GetDebugInfo().CurrentThreadIndex, FrameIndex = 0 }, 0));
                t3?.WaitCompletion(Context);
                var t1 = t3 as PendingOperation.ExpressionEvaluation;
                if (t1 != null)
                {
                    // True mode needs a bool result; Changed mode treats a missing baseline as
                    // changed and yields null when the result is not a ValueInfo, so the run
                    // continues.
                    var evaluatedAsTrue = condition.ResultType == ExpressionParser.StopCondition.SuccessType.ExpressionEvaluatesAsTrue
                        ? t1.TryGetBoolValue()
                        : (t1.GetResultValue() is ValueInfo value ? (bool?)(lastEvaluatedValue == null || !value.IsSameValue(lastEvaluatedValue)) : null);

                    if (evaluatedAsTrue == true)
                    {
                        resultText = condition.ResultType == ExpressionParser.StopCondition.SuccessType.ExpressionEvaluatesAsTrue
                            ? "Expression is true: " + condition.ExpressionText
                            : "Expression changed: " + condition.ExpressionText;
                        return true;
                    }
                }

                return false;

            // Only the top frame of each thread is checked, and the file comparison ignores case.
            case ExpressionParser.StopCondition.SuccessType.FileAndLocation:
                var tg = snapshot.GetDebugInfo().Threads;
                if (tg != null)
                {
                    for (int i = 0; i < tg.Length; i++)
                    {
                        var frames = tg[i].Frames;
                        if (frames == null || frames.Length == 0)
                            continue;
                        var bt = frames[0];
                        // Frame lines are one lower than the condition's line: LineNumber 42
                        // matches a frame whose Line is 41.
                        if (string.Equals(SourceMgr.GetDisplayNameOf(bt.DocumentId), condition.FileForFolderMatching, StringComparison.OrdinalIgnoreCase) && bt.Line == condition.LineNumber - 1)
                        {
                            resultText = $"Reached target location {condition.FileForFolderMatching}:{condition.LineNumber}";
                            return true;
                        }
                    }
                }

                return false;
        }

        // Any other result type ends the run at the first stop.
        resultText = "Step completed";
        return true;
    }

    /// <summary>
    /// Deinits debugger breakpoints on the dispatcher thread, then forgets the bindings.
    /// </summary>
    void SignOut()
    {
        DebugThreadManager.Invoke(ResetBoundBreakpoints);

        this.BoundBreakpoints.Clear();
    }

    void ResetBoundBreakpoints()
    {
        foreach (BreakpointBinding info in this.BoundBreakpoints.Values)
        {
            if (info.handle != null)
                info.handle.Deinit();
        }
    }

    /// <summary>
    /// Sink attached to each debugger breakpoint; the global:: qualifier on handle refers to the
    /// outer type that shares this class's name.
    /// </summary>
    class BreakpointBinding : IBreakpointSink
    {
        public global::BreakpointBinding handle;
        public readonly ExpressionParser.Breakpoint breakpoint;
        /// <summary>
        /// Incremented only for hits on breakpoints that have a task name.
        /// </summary>
        int _hitCount;
        public int HitCount
        {
            get { return _hitCount; }
            internal set { _hitCount = value; }
        }

        public BreakpointBinding(ExpressionParser.Breakpoint relevantBreakpoint)
        {
            breakpoint = relevantBreakpoint;
        }

        public override string ToString()
        {
            return $"{handle} => {HitCount} hits";
        }
    }

    /// <summary>
    /// Runs one task's actions against a chosen thread and frame; FrameIndex is mutable, so a
    /// FrameSelection action changes where the later actions of the same runner apply.
    /// </summary>
    class BreakpointActionRunner
    {
        public readonly ExpressionParser.BreakpointTask Location;
        public int ThreadIndex;
        public int FrameIndex;
        readonly BreakpointManager2 manager;

        public BreakpointActionRunner(BreakpointManager2 owner, ExpressionParser.BreakpointTask task, int threadIndex, int frameIndex) { manager = owner; Location = task; ThreadIndex = threadIndex; FrameIndex = frameIndex; }

        /// <summary>
        /// Actions run one by one, each started on the dispatcher and awaited here before the next
        /// begins.
        /// </summary>
        public void Execute(DebugSessionHandler session)
        {
            if (Location.ActionList == null)
                return;

            foreach (var action in Location.ActionList)
            {
                PendingOperation result = null;
                manager.DebugThreadManager.Invoke<PendingOperation>(() => result = RunAction(session, action));

                if (result != null)
                {
                    result.WaitCompletion(manager.Context);
                    // Only StopIf results are inspected; results of other actions are just
                    // awaited.
                    if (action is ExpressionParser.TaskAction.StopIf)
                    {
                        if (result is PendingOperation.ExpressionEvaluation evaluation)
                        {
                            // The run stops when the StopIf expression is true. It continues when
                            // the expression is false or cannot be read as a bool, because
                            // GetValueOrDefault turns null into false.
                            if (evaluation.TryGetBoolValue().GetValueOrDefault())
                            {
                                manager.FinalResult = "StopIf condition met";
                            }
                        }
                    }
                }

                // Checked after each action, so StopUnconditionally or a met StopIf skips the
                // remaining actions of this task.
                if (manager.FinalResult != null)
                    return;
            }
        }

        /// <summary>
        /// Starts one action; returns an operation to wait on, or null when the action finished
        /// synchronously or had nothing to do.
        /// </summary>
        PendingOperation RunAction(DebugSessionHandler session, ExpressionParser.TaskAction action)
        {
            if (action is ExpressionParser.TaskAction.RecordLocals recordAction)
            {
                if (recordAction.Scope == ExpressionParser.TaskAction.RecordLocals.RecordScopeKind.CurrentFrame)
                {
                    var options = new ExpressionOptions.LocalVariables();
                    return session.EvaluateInFrame(ThreadIndex, FrameIndex, options, new QuietToolCall());
                }
                else if (recordAction.Scope == ExpressionParser.TaskAction.RecordLocals.RecordScopeKind.AllFrames)
                {
                    // AllFrames takes its frame count from the live session thread, not from the
                    // snapshot; frames whose evaluation returns null are skipped.
                    IStackFrame[] frames = session.GetThread(ThreadIndex)?.StackFrames;
                    if (frames == null || frames.Length == 0)
                        return null;
                    var exprs = new List<PendingOperation>();
                    for (int i = 0; i < frames.Length; i++)
                    {
                        var boundExpr = session.EvaluateInFrame(ThreadIndex, i, new ExpressionOptions.LocalVariables(), new QuietToolCall());
                        if (boundExpr != null)
                            exprs.Add(boundExpr);
                    }

                    // Returns null when no frame could be evaluated, so Execute has nothing to
                    // wait on.
                    if (exprs.Count <= 0)
                        return null;

                    return PendingOperation.Combine(exprs, "Locals (All Frames)", string.Format("Recording locals for {0} frames", exprs.Count));
                }
            }
            else if (action is ExpressionParser.TaskAction.DumpMemory dumpAction)
            {
                DebugLog.Note("Size should be variable as well");
                // LengthExpression counts only when it parses as an integer: "16" reads 16
                // elements, while any non-numeric text reads 1.
                var memExpr = new DebugToolCatalog.ReadRawMemory(new QuietToolCall())
                {
                    StartExpression = dumpAction.Expression,
                    LengthInElements = int.TryParse(dumpAction.LengthExpression, out int length) ? length : 1,
                    ElementType = ConvertDumpKindToMemoryElement(dumpAction.InterpretationKind)
                };
                return session.ReadMemory(memExpr);
            }
            else if (action is ExpressionParser.TaskAction.DumpExpression expressionAction)
            {
                DebugLog.Note("This is very hacky workaround");

                var sourceInfo = new DebugToolCatalog.EvaluateExpression(new QuietToolCall())
                {
                    Expression = expressionAction.Expression,
                    ThreadIndex = ThreadIndex,
                    FrameIndex = FrameIndex
                };

                // The action's LengthInBytes is passed through as the second argument.
                return session.EvaluateExpression(sourceInfo, expressionAction.LengthInBytes);
            }
            else if (action is ExpressionParser.TaskAction.EnableOtherBreakpoint enableAction)
            {
                // Only bindings recorded by BindingPhase can be toggled; an unknown key is
                // ignored.
                if (manager.BoundBreakpoints.TryGetValue(enableAction.TargetKey, out BreakpointBinding b2) && b2.handle != null)
                    b2.handle.SetEnabled(true);
            }
            else if (action is ExpressionParser.TaskAction.DisableOtherBreakpoint disableAction)
            {
                if (manager.BoundBreakpoints.TryGetValue(disableAction.TargetKey, out BreakpointBinding d1) && d1.handle != null)
                    d1.handle.SetEnabled(false);
            }
            else if (action is ExpressionParser.TaskAction.FrameSelection nav)
            {
                // Absolute sets the frame to Delta; otherwise Delta is added. Example: from frame
                // 0, relative +2 gives 2, and a further relative -1 gives 1.
                FrameIndex = nav.Target == ExpressionParser.TaskAction.FrameSelection.NavigationTarget.Absolute ? nav.Delta : FrameIndex + nav.Delta;
            }
            else if (action is ExpressionParser.TaskAction.StopUnconditionally)
            {
                // Sets the result synchronously; Execute sees it after this action and skips the
                // task's remaining actions.
                manager.FinalResult = "StopUnconditionally step reached";
            }
            else if (action is ExpressionParser.TaskAction.StopIf scriptAction)
            {
                // Evaluated at the runner's current thread and frame; Execute reads the bool
                // result.
                return session.EvaluateExpression(new DebugToolCatalog.EvaluateExpression(new QuietToolCall()) { Expression = scriptAction.Expression, ThreadIndex = ThreadIndex, FrameIndex = FrameIndex }, 0);
            }

            return null;
        }

        /// <summary>
        /// Maps each script dump kind to the reader's element type; any unlisted kind falls back to
        /// unsigned 8-bit.
        /// </summary>
        DebugToolCatalog.ReadRawMemory.MemoryElementType ConvertDumpKindToMemoryElement(ExpressionParser.TaskAction.DumpMemory.DumpKind kind)
        {
            switch (kind)
            {
                case ExpressionParser.TaskAction.DumpMemory.DumpKind.SignedInt8:
                    return DebugToolCatalog.ReadRawMemory.MemoryElementType.Signed8Bit;
                case ExpressionParser.TaskAction.DumpMemory.DumpKind.UnsignedInt8:
                    return DebugToolCatalog.ReadRawMemory.MemoryElementType.Unsigned8Bit;
                case ExpressionParser.TaskAction.DumpMemory.DumpKind.SignedInt16:
                    return DebugToolCatalog.ReadRawMemory.MemoryElementType.Signed16Bit;
                case ExpressionParser.TaskAction.DumpMemory.DumpKind.UnsignedInt16:
                    return DebugToolCatalog.ReadRawMemory.MemoryElementType.Unsigned16Bit;
                case ExpressionParser.TaskAction.DumpMemory.DumpKind.SignedInt32:
                    return DebugToolCatalog.ReadRawMemory.MemoryElementType.Signed32Bit;
                case ExpressionParser.TaskAction.DumpMemory.DumpKind.UnsignedInt32:
                    return DebugToolCatalog.ReadRawMemory.MemoryElementType.Unsigned32Bit;
                case ExpressionParser.TaskAction.DumpMemory.DumpKind.SignedInt64:
                    return DebugToolCatalog.ReadRawMemory.MemoryElementType.Signed64Bit;
                case ExpressionParser.TaskAction.DumpMemory.DumpKind.UnsignedInt64:
                    return DebugToolCatalog.ReadRawMemory.MemoryElementType.Unsigned64Bit;
                case ExpressionParser.TaskAction.DumpMemory.DumpKind.Float32:
                    return DebugToolCatalog.ReadRawMemory.MemoryElementType.SinglePrecisionFloat;
                case ExpressionParser.TaskAction.DumpMemory.DumpKind.Float64:
                    return DebugToolCatalog.ReadRawMemory.MemoryElementType.DoublePrecisionFloat;
                default:
                    return DebugToolCatalog.ReadRawMemory.MemoryElementType.Unsigned8Bit;
            }
        }
    }

    /// <summary>
    /// Tool call whose completion text is discarded, so evaluations made by the run produce no
    /// output of their own.
    /// </summary>
    class QuietToolCall : ToolCallBase
    {
        public override void CompleteWithText(string line, ToolCompletionStatus status)
        {
        }
    }
}
