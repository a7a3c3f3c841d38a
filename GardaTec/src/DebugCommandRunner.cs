/*
 * Runs one batch of AI-issued debugger tool calls against a debugger control session and turns the
 * outcome into an IDE control summary. RunDebuggerCommands takes control through BeginControl and
 * walks the call contexts in order. Resume and step commands move the target and wait for a stop.
 * Breakpoint changes and stack-frame queries run at once. Expression evaluations, child expansions
 * and memory reads are queued and flushed before the next resume and once at the end. Afterwards
 * debug-request code edits run as scripts, recorded stops are answered, and one modal response is
 * chosen, while StatusEntry objects show progress throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using ObroVex.Debugger;
using GardaTec;
using DravidorDevTools.Debugging.Tracing.Annotations;
using DravidorDevTools.FileFormats.TraceFiles;
using DravidorDevTools.Tools.CallableTools;
using IDEControlSummary = ObroVex.Session.SavedAISession.PostprocessingResults.IDEControlSummary;

internal class DebugCommandRunner
{
    private readonly MainWorkspace _workspace;
    /// <summary>
    /// Every debugger API call in this class goes through this dispatcher's Invoke, while the waits
    /// (WaitForStop, WaitCompletion) run on the calling thread.
    /// </summary>
    private readonly UiDispatcher _dispatcher;
    /// <summary>
    /// Source of BeginControl, the breakpoint manager and the status snapshot; BeginControl is
    /// reached through a null-conditional, so a null session yields a null swapper.
    /// </summary>
    private DebuggerControlSession _controlSession;
    /// <summary>
    /// Supplies the call contexts, the code-edit arguments, the worker thread used for progress and
    /// waits, the variables, the options cache and the status item collection.
    /// </summary>
    private readonly CallContextSnapshot _context;


    public DebugCommandRunner(MainWorkspace workspace, DebuggerControlSession controlSession, CallContextSnapshot context)
    {
        _workspace = workspace;
        _dispatcher = workspace.Services.GetDispatcher();
        _controlSession = controlSession;
        _context = context;
    }

    /// <summary>
    /// Pairs the debugger event handle seen after a resume with the tool call that caused it, so
    /// the call can be completed with an event number after every context has been processed.
    /// </summary>
    private record struct LinkedStopSnapshot(DebugEventArgs EventHandle, DravidorDevTools.Tools.CallableTools.ToolCallBase OriginalCall);

    /// <summary>
    /// A status item that shows while an operation runs; it starts as InProgress, and Dispose turns
    /// the linked call's completion status into the final icon.
    /// </summary>
    private class StatusEntry : NotifyPropertyChangedImpl, IStatusItem, IDisposable
    {
        /// <summary>
        /// Set once at construction and may be null, as it is for stack queries and flushes.
        /// </summary>
        private readonly Enum _icon;


        private Dravidor.Core.StatusReportType _statusIcon;
        private string _text;


        /// <summary>
        /// Read only in Dispose; entries created by FlushPendingOperations pass null here, so they
        /// always end as Unknown.
        /// </summary>
        private readonly DravidorDevTools.Tools.CallableTools.ToolCallBase _originalCall;
        public Enum Icon
        {
            get
            {
                return _icon;
            }
        }

        public Dravidor.Core.StatusReportType StatusIcon
        {
            get
            {
                return _statusIcon;
            }
            private set
            {
                _statusIcon = value;
                // Raises the change notification so any bound UI sees the new icon.
                OnPropertyChanged("StatusIcon");
            }
        }

        public string Text
        {
            get
            {
                return _text;
            }
            private set
            {
                _text = value;
                OnPropertyChanged("Text");
            }
        }

        public StatusEntry(string text, Enum icon, DravidorDevTools.Tools.CallableTools.ToolCallBase originalCall)
        {
            Text = text;
            _icon = icon;
            _originalCall = originalCall;
            // Assigned through the property so listeners are notified that the entry is in
            // progress.
            StatusIcon = Dravidor.Core.StatusReportType.InProgress;
        }

        /// <summary>
        /// Releases nothing; it only settles the icon. Success is tested first, then Error; any
        /// other status, or a null call, gives Unknown.
        /// </summary>
        public void Dispose()
        {
            if (_originalCall?.CompletionStatus == ToolCompletionStatus.Success)
            {
                StatusIcon = Dravidor.Core.StatusReportType.Success;
                return;
            }
            if (_originalCall?.CompletionStatus == ToolCompletionStatus.Error)
            {
                StatusIcon = Dravidor.Core.StatusReportType.Error;
                return;
            }
            StatusIcon = Dravidor.Core.StatusReportType.Unknown;
        }
    } // class StatusEntry

    /// <summary>
    /// Returns null when there are no call contexts and no code edit is a debug request. For
    /// example, empty Contexts plus edits whose extensions are not debug requests gives null.
    /// Otherwise it always returns a summary, possibly empty.
    /// </summary>
    internal IDEControlSummary RunDebuggerCommands()
    {
        // The swapper's Dispose runs when this block ends, including on the early null return
        // below.
        using (ISnapshotSwapper swapper = _controlSession?.BeginControl(_context.Depth, _context.Caption))
        {
            // The debug-request check applies only when there are no call contexts; with contexts
            // present the method always proceeds.
            if (_context.Contexts.IsNullOrEmpty<IDebugCallContext<IDEControlCallContext>>())
            {
                CodeEdit[] edits = _context.Arguments;
                bool noDebugRequests;
                if (edits == null)
                {
                    noDebugRequests = true;
                }
                else
                {
                    noDebugRequests = !edits.Any(edit => AIEditingEngine.IsDebugRequest(edit.Extension));
                }
                if (noDebugRequests)
                {
                    return null;
                }
            }
            _context.Thread.ReportProgress(new StatusReport("Controlling debugger...", -1.0));
            // Null contexts are treated as an empty array, so the OfType queries at the end still
            // work.
            IDebugCallContext<IDEControlCallContext>[] contexts = _context.Contexts ?? Array.Empty<IDebugCallContext<IDEControlCallContext>>();
            // Becomes true once the target was resumed or a batch script ran; together with stops
            // and batchCount it detects a resume that recorded no stop.
            bool resumed = false;
            // Queued evaluations, expansions and memory reads; they are flushed before any resume
            // so they complete against the stop they were asked about.
            List<PendingOperation> pendingOperations = new List<PendingOperation>();
            List<LinkedStopSnapshot> stops = new List<LinkedStopSnapshot>();
            int batchCount = 0;
            foreach (IDebugCallContext<IDEControlCallContext> callContext in contexts)
            {
                // Re-read on every iteration because each resume can replace the session; a null
                // session skips all remaining contexts.
                DebugSessionHandler session = swapper.Current();
                if (session == null)
                {
                    break;
                }
                IToolCallHolder holder = callContext as IToolCallHolder;
                if (holder != null)
                {
                    // The entry is disposed only after the wait for the next stop, so its icon
                    // reflects the call's status at that point.
                    using (BeginStatus(holder, session, callContext.CallObject))
                    {
                        // Pending results must be collected before the target moves, or they would
                        // be read after the state they describe has changed.
                        FlushPendingOperations(pendingOperations, session);
                        _dispatcher.Invoke(new Action(() => session.ResumeWithCommand(holder)));
                        _context.Thread.ReportProgress(new StatusReport("AI is waiting for the next debugger event", -1.0));
                        // Replace swaps in the session for the new stop; a null result ends the
                        // loop, leaving this command without a recorded stop.
                        session = swapper.Replace(_context.Thread, session);
                        resumed = true;
                        if (session == null)
                        {
                            break;
                        }
                        // Blocks the worker thread until the target stops, so Target2 below is the
                        // event handle for this resume.
                        session.WaitForStop(StepFlags.Debug, _context.Thread);
                        stops.Add(new LinkedStopSnapshot(session.Target2, holder.CallObject));
                        // A plain Resume ends the loop and later contexts are not run; step modes
                        // continue with the next context.
                        if ((callContext as ResumeCommand)?.Mode == ResumeCommand.ResumeMode.Resume)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    DebugToolCatalog.AddBreakpoint addBreakpoint = callContext as DebugToolCatalog.AddBreakpoint;
                    if (addBreakpoint != null)
                    {
                        using (BeginStatus("Adding a breakpoint in " + addBreakpoint.File + ":" + addBreakpoint.Line.ToString(), TraceEventIcon.BlueFlag, session, callContext.CallObject))
                        {
                            // The returned handle is not kept; the breakpoint lives in the control
                            // session's breakpoint manager.
                            _dispatcher.Invoke<BreakpointManager.BreakpointHandle>(() => _controlSession.breakpointManager.SetBreakpoint(addBreakpoint, _context.Variables));
                        }
                    }
                    else
                    {
                        DebugToolCatalog.RemoveBreakpoint removeBreakpoint = callContext as DebugToolCatalog.RemoveBreakpoint;
                        if (removeBreakpoint != null)
                        {
                            using (BeginStatus("Removing breakpoint #" + removeBreakpoint.Number.ToString(), TraceEventIcon.BlueFlag, session, callContext.CallObject))
                            {
                                _dispatcher.Invoke(new Action(() => _controlSession.breakpointManager.DeleteBreakpoint(removeBreakpoint)));
                            }
                        }
                        else
                        {
                            DebugToolCatalog.QueryStackFrames queryStackFrames = callContext as DebugToolCatalog.QueryStackFrames;
                            if (queryStackFrames != null)
                            {
                                using (BeginStatus("Querying stack frames", null, session, callContext.CallObject))
                                {
                                    // Thread selection and frame limit are logged as incomplete;
                                    // the index below, 0, is used both as the thread index and as
                                    // part of the cache key.
                                    DebugLog.ReportIncomplete("Thread?");
                                    DebugLog.ReportIncomplete("Frame limit?");
                                    int index = 0;
                                    // Waits for a stop first so the snapshot is taken at a stopped
                                    // state.
                                    session.WaitForStop(StepFlags.Debug, _context.Thread);
                                    ExecutionSnapshot snapshot = _dispatcher.Invoke<ExecutionSnapshot>(new Func<ExecutionSnapshot>(GetCurrentStatus));
                                    int hashCode = snapshot.ComputeContentHash();
                                    // Options act as a cache keyed by the snapshot's content hash
                                    // and the thread index; a repeated pair gets a short reply
                                    // instead of the full frames, and missing options always
                                    // rebuild.
                                    if (_context.Options?.ContainsForKey(hashCode, index) ?? false)
                                    {
                                        queryStackFrames.CallObject.CompleteWithText("Call stack is already up to date.", ToolCompletionStatus.Success);
                                    }
                                    else
                                    {
                                        DebugInfo.DebugMethodInfo methodInfo = snapshot.GetDebugInfo();
                                        if (methodInfo.HasFrames())
                                        {
                                            FrameTextBuilder builder = new FrameTextBuilder();
                                            using (FrameTextBuilder.MarkupBlock block = builder.BeginObject())
                                            {
                                                ResultWriterBase.StopStateWriter writer = new ResultWriterBase.StopStateWriter();
                                                // Frames are written only when this thread group has
                                                // them; otherwise the reply holds the empty object
                                                // block.
                                                DebugInfo.SequencePointGroup pointGroup = snapshot.GetDebugInfo().Threads.TryGet(index);
                                                if (pointGroup.Frames != null)
                                                {
                                                    writer.WriteFrames(block, snapshot.GetDebugInfo().SelectedThreadIndex, pointGroup, _context.Variables, AIEditingEngine.DebugValueFormatting);
                                                }
                                            }
                                            // The key is stored only after frames were built, so a
                                            // failed load is retried on the next query.
                                            _context.Options?.AddForKey(hashCode, index);
                                            queryStackFrames.CallObject.CompleteWithText(builder.GetText(), ToolCompletionStatus.Success);
                                        }
                                        else
                                        {
                                            queryStackFrames.CallObject.CompleteWithError("Failed to load frames.");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                DebugToolCatalog.EvaluateExpression evaluateExpression = callContext as DebugToolCatalog.EvaluateExpression;
                                if (evaluateExpression != null)
                                {
                                    // Started on the dispatcher but not awaited here, so several
                                    // operations can run together and be awaited in one flush; a
                                    // null result leaves nothing to wait for.
                                    PendingOperation.ExpressionEvaluation evaluation = _dispatcher.Invoke<PendingOperation.ExpressionEvaluation>(() => session.EvaluateExpression(evaluateExpression, 0));
                                    if (evaluation != null)
                                    {
                                        pendingOperations.Add(evaluation);
                                    }
                                }
                                else
                                {
                                    DebugToolCatalog.GetExpressionChildren getExpressionChildren = callContext as DebugToolCatalog.GetExpressionChildren;
                                    if (getExpressionChildren != null)
                                    {
                                        PendingOperation childrenOperation = _dispatcher.Invoke<PendingOperation>(() => session.GetExpressionChildren(getExpressionChildren));
                                        if (childrenOperation != null)
                                        {
                                            pendingOperations.Add(childrenOperation);
                                        }
                                    }
                                    else
                                    {
                                        DebugToolCatalog.ReadRawMemory readRawMemory = callContext as DebugToolCatalog.ReadRawMemory;
                                        if (readRawMemory != null)
                                        {
                                            PendingOperation memoryOperation = _dispatcher.Invoke<PendingOperation>(() => session.ReadMemory(readRawMemory));
                                            if (memoryOperation != null)
                                            {
                                                pendingOperations.Add(memoryOperation);
                                            }
                                        }
                                        else
                                        {
                                            ExecuteBatchRequest executeBatchRequest = callContext as ExecuteBatchRequest;
                                            if (executeBatchRequest != null)
                                            {
                                                try
                                                {
                                                    // The script text is the raw call's
                                                    // "function.arguments" value when that is a JSON
                                                    // string; otherwise it is null.
                                                    string value = ((executeBatchRequest.CallObject as IDebugCallObject)?.RawCall?.TryLookupByPath("function.arguments") as DravidorDevTools.FileFormats.JSONObject.String)?.Value;
                                                    // Any exception from parsing or running the script
                                                    // completes the call with its message and leaves
                                                    // resumed and batchCount unchanged.
                                                    string result = ExecuteBatch(swapper, value);
                                                    executeBatchRequest.CallObject.CompleteWithText(result, ToolCompletionStatus.Success);
                                                    batchCount++;
                                                    // A batch script drives the session itself, so it
                                                    // counts as a resume and also as a batch, which
                                                    // suppresses the unknown-location message.
                                                    resumed = true;
                                                }
                                                catch (Exception ex)
                                                {
                                                    executeBatchRequest.CallObject.CompleteWithError(ex.Message);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The final flush uses whatever session is current after all resumes, since earlier
            // ones may have replaced it.
            if (pendingOperations.Count > 0)
            {
                DebugSessionHandler currentSession = swapper.Current();
                FlushPendingOperations(pendingOperations, currentSession);
            }
            List<IDEControlSummary.BatchDebugJobResult> batchResults = new List<IDEControlSummary.BatchDebugJobResult>();
            // Each edit whose extension is "debugrequest" runs as a script. The label counts
            // results so far, so the third such edit is "#2". A failure is stored as "error: "
            // plus the message rather than thrown.
            foreach (CodeEdit edit in _context.Arguments ?? Array.Empty<CodeEdit>())
            {
                if (edit.Extension == "debugrequest")
                {
                    string text = "#" + batchResults.Count.ToString();
                    try
                    {
                        string output = ExecuteBatch(swapper, string.Join("\n", edit.Lines));
                        batchResults.Add(new IDEControlSummary.BatchDebugJobResult(text, output));
                    }
                    catch (Exception ex2)
                    {
                        batchResults.Add(new IDEControlSummary.BatchDebugJobResult(text, "error: " + ex2.Message));
                    }
                }
            }
            if (stops.Count > 0)
            {
                // Recorded stops are completed only here, after every context and edit has run, so
                // their calls stay open until the end.
                foreach (LinkedStopSnapshot stop in stops)
                {
                    // A missing handle or a negative event number makes the reply "done";
                    // otherwise the reply is recordedEventNumber set to the one-based form of the
                    // number.
                    int eventNumber = stop.EventHandle?.GetResult() ?? -1;
                    if (eventNumber >= 0)
                    {
                        stop.OriginalCall.CompleteWithText(string.Format("{0}={1}", "recordedEventNumber", ResultWriterBase.StopStateWriter.ToOneBasedIndex(eventNumber)), ToolCompletionStatus.Success);
                    }
                    else
                    {
                        stop.OriginalCall.CompleteWithText("done", ToolCompletionStatus.Success);
                    }
                }
            }
            IDEControlSummary.ModalResponseToUser modalResponseToUser = null;
            // A critical error report takes priority; only when there is none does the first
            // user-action prompt become the response.
            ReportCriticalErrorTool criticalErrorTool = contexts.OfType<ReportCriticalErrorTool>().FirstOrDefault<ReportCriticalErrorTool>();
            if (criticalErrorTool != null)
            {
                modalResponseToUser = criticalErrorTool.ToUserReport();
            }
            // Else an action the model asked the user to take is shown (the first one).
            modalResponseToUser = modalResponseToUser ?? contexts.OfType<AskUserActionTool>().FirstOrDefault()?.ToUserPrompt();
            if (modalResponseToUser == null)
            {
                // The fallback is used only when something resumed but no stop was recorded and no
                // batch ran, for example when Replace returned null after a resume.
                if (resumed && stops.Count == 0 && batchCount == 0)
                {
                    modalResponseToUser = new IDEControlSummary.ModalResponseToUser.Basic{Text = "Debugger stopped at an unknown location", Type = Dravidor.Core.StatusReportType.Info};
                }
            }
            return new IDEControlSummary{ModalResponse = modalResponseToUser, BatchJobResults = batchResults.ToArray()};
        }
    }

    /// <summary>
    /// Parses the script and runs it with BreakpointManager2 until it stops, returning its text
    /// output; parse and run exceptions reach the callers, which catch them.
    /// </summary>
    private string ExecuteBatch(ISnapshotSwapper swapper, string script)
    {
        BreakpointManager2 batchRunner = new BreakpointManager2(ExpressionParser.Parse(script), _dispatcher, _controlSession, swapper, _context.Thread, _context.Variables);
        return batchRunner.RunUntilStopped();
    }

    /// <summary>
    /// Creates the entry, adds it to the context's status collection when there is one, and sends
    /// the text to the summarizer when given one; the caller must dispose the entry to settle its
    /// icon.
    /// </summary>
    private StatusEntry BeginStatus(string text, Enum icon, IToolCallSummarizer summarizer, DravidorDevTools.Tools.CallableTools.ToolCallBase originalCall)
    {
        StatusEntry entry = new StatusEntry(text, icon, originalCall);
        _context.Assembly?.Add(entry);
        if (summarizer != null)
        {
            summarizer.Summarize(new AIToolCallSummary(text, null));
        }
        return entry;
    }

    /// <summary>
    /// Chooses the label and icon by command type: a restart gets "Restarting..." with no icon,
    /// ResumeCommand modes get their own label and icon, and any other holder gets "Resuming..."
    /// with no icon.
    /// </summary>
    private IDisposable BeginStatus(IToolCallHolder holder, IToolCallSummarizer summarizer, DravidorDevTools.Tools.CallableTools.ToolCallBase originalCall)
    {
        string text = "Resuming...";
        Enum @enum = null;
        if (holder is RestartTargetCommand)
        {
            text = "Restarting...";
        }
        else
        {
            ResumeCommand resumeCommand = holder as ResumeCommand;
            if (resumeCommand != null)
            {
                ValueTuple<string, Enum> valueTuple;
                switch (resumeCommand.Mode)
                {
                    case ResumeCommand.ResumeMode.StepIn:
                        valueTuple = new ValueTuple<string, Enum>("Stepping in...", TraceEventIcon.LeftArrow);
                        break;
                    case ResumeCommand.ResumeMode.StepOut:
                        valueTuple = new ValueTuple<string, Enum>("Stepping out...", TraceEventIcon.RightArrow);
                        break;
                    case ResumeCommand.ResumeMode.StepOver:
                        valueTuple = new ValueTuple<string, Enum>("Stepping over...", TraceEventIcon.RightHollowArrow);
                        break;
                    default:
                        valueTuple = new ValueTuple<string, Enum>("Resuming...", DebuggerActionIcons.Start);
                        break;
                }
                text = valueTuple.Item1;
                @enum = valueTuple.Item2;
            }
        }
        return BeginStatus(text, @enum, summarizer, originalCall);
    }

    /// <summary>
    /// Summarizes each queued operation, shows one status entry while waiting on each in turn on
    /// the worker thread, and then clears the list so a later flush does not wait on them again.
    /// </summary>
    private void FlushPendingOperations(List<PendingOperation> operations, IToolCallSummarizer summarizer)
    {
        if (operations.Count == 0)
        {
            return;
        }
        foreach (PendingOperation operation in operations)
        {
            AIToolCallSummary aiToolCallSummary = operation.CreateSummary();
            // Operations without a summary, or a call with no summarizer (as when the current
            // session is null), add nothing to the summary.
            if (aiToolCallSummary.Summary != null && summarizer != null)
            {
                summarizer.Summarize(aiToolCallSummary);
            }
        }
        string text;
        if (operations.Count == 1)
        {
            PendingOperation single = operations[0];
            // A single expansion of an expression named x reads "Expanding x"; any other single
            // operation reads "Evaluating" plus its display name.
            text = ((single is PendingOperation.ChildrenLoadOperation) ? "Expanding" : "Evaluating") + " " + single.DisplayName;
        }
        else
        {
            // Two expansions and one evaluation give "Updating 3 expressions"; three evaluations
            // alone give "Evaluating 3 expressions".
            int expansionCount = operations.Count(operation => operation is PendingOperation.ChildrenLoadOperation);
            int evaluationCount = operations.Count - expansionCount;
            if (expansionCount > 0 && evaluationCount > 0)
            {
                text = string.Format("Updating {0} expressions", operations.Count);
            }
            else if (expansionCount > 0)
            {
                text = string.Format("Expanding {0} expressions", expansionCount);
            }
            else
            {
                text = string.Format("Evaluating {0} expressions", evaluationCount);
            }
        }
        // No linked call is passed, so this entry ends as Unknown when disposed.
        using (BeginStatus(text, null, null, null))
        {
            foreach (PendingOperation operation in operations)
            {
                operation.WaitCompletion(_context.Thread);
            }
        }
        operations.Clear();
    }

    /// <summary>
    /// Runs on the dispatcher through Invoke at the stack-frame query and reads the control
    /// session's status using the context's variables.
    /// </summary>
    private ExecutionSnapshot GetCurrentStatus()
    {
        return _controlSession.GetStatus(_context.Variables, int.MaxValue);
    }
}
