/*
 * Captures watch values from a paused debug process and then releases it, either resuming it or
 * leaving it stopped. Once Assign is called, Start walks the threads and stack frames the job
 * selects and creates one FrameLocalsRecording per query: locals, extra expressions, suggested
 * watches or a named expression sheet. Each recording registers itself in Tasks and PendingTasks.
 * It waits for its query result, then for every returned value to receive its data, and then
 * removes itself from PendingTasks. When that set empties, Complete gathers all recorded
 * expressions and hands them, with the elapsed time, to the session manager; isCancelled, set on
 * the first release, turns any later release into a no-op.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Debugging;
using DravidorDevTools.Debugging;

public class RecordingSession : ICommandHandler, IDocumentBinding, IDisposable
{
    /// <summary>
    /// Set in the constructor; the duration passed on completion is measured from here.
    /// </summary>
    readonly DateTime StartTime;
    DebugProcess engine;
    BasicBreakpointConfiguration.RecordingJob job;
    IFormattingSettingsProvider formattingSettings;
    readonly ISessionManager recorder;
    /// <summary>
    /// isAssigned gates Start, while isDisposed and isCancelled stop further work; isCancelled is
    /// set by the first release.
    /// </summary>
    bool isDisposed, isAssigned, isCancelled;
    /// <summary>
    /// Tasks keeps every recording so results can be gathered; PendingTasks holds only those still
    /// waiting, and completion fires when it empties.
    /// </summary>
    List<PendingRecording> Tasks;
    HashSet<PendingRecording> PendingTasks;
    readonly DebugProcess target;
    readonly StepFlags requestedContextDetails;

    public static IOptionHolder CreateDeferredWatch(DebugValue value, IMessageHandler handler)
    {
        return new DeferredWatch(handler, value);
    }
    public RecordingSession(BasicBreakpointConfiguration.RecordingJob job, IFormattingSettingsProvider formattingSettings, ISessionManager recorder)
    {
        StartTime = DateTime.Now;
        engine = recorder.Session;
        this.job = job;
        this.formattingSettings = formattingSettings;
        this.recorder = recorder;
        target = new ProcessTarget(engine, null);
        requestedContextDetails = job.ComputeRequestedContextDetails();
        // This call returns at once because isAssigned is still false; recording begins from
        // Assign.
        Start();
    }
    public DebugProcess Target => target;
    public StepFlags Source => requestedContextDetails;

    public void Dispose() { isDisposed = true; }

    void Start()
    {
        // Tasks != null means Start has already run, so it runs at most once.
        if (!isAssigned || isDisposed || Tasks != null || isCancelled) return;

        Tasks = new List<PendingRecording>();
        PendingTasks = new HashSet<PendingRecording>();
        var currentThread = engine.GetCurrentThread();
        var threads = engine.GetThreadList()?.GetThreads() ?? Array.Empty<DebugThread>();

        // When no thread list is available, only the current thread is recorded.
        if (threads.IsNullOrEmpty() && currentThread != null)
            threads = new[] { currentThread };

        ByteInfo pendingDataToCollect = null;
        // When the depth is 0 or less, null is passed on as pendingRecorder.
        if (job.DataRecordingDepth > 0)
            pendingDataToCollect = new ByteInfo.Recursive(job.DataRecordingDepth);
        for (int i = 0; i < threads.Length; i++)
        {
            var thread = threads[i];
            bool isCurrent = (thread == currentThread);

            // Other threads are visited only when the job asks for all threads.
            if (!isCurrent && !job.RecordAllThreads)
                continue;
            var frames = thread.StackFrames ?? Array.Empty<IStackFrame>();
            for (int frameIndex = 0; frameIndex < frames.Length; frameIndex++)
            {
                var frame = frames[frameIndex];
                if (!job.ShouldRecordFrame(isCurrent, frameIndex)) continue;
                if (job.ShouldRecordLocals(isCurrent, frameIndex))
                {
                    var request = new ExpressionOptions.Locals { pendingRecorder = pendingDataToCollect };
                    // The recording is not stored here; its base constructor adds it to Tasks and
                    // PendingTasks.
                    new FrameLocalsRecording(this, thread, i, frame, frameIndex, recorder.QueryResults(frame.Source.Selector, request));
                }

                // Extra expressions, suggested watches and the expression sheet are queried only
                // for the top frame of the current thread.
                if (isCurrent && frameIndex == 0)
                {
                    if (job.AdditionalExpressions?.Length > 0)
                    {
                        var r = new ExpressionOptions.Expressions(job.AdditionalExpressions) { pendingRecorder = pendingDataToCollect };
                        new FrameLocalsRecording(this, thread, i, frame, frameIndex, recorder.QueryResults(frame.Source.Selector, r));
                    }

                    if (job.RecordSuggestedWatches)
                    {
                        var scope = recorder.ResolveByKey(frame);
                        if (scope != null)
                        {
                            scope.pendingRecorder = pendingDataToCollect;
                            new FrameLocalsRecording(this, thread, i, frame, frameIndex, recorder.QueryResults(frame.Source.Selector, scope));
                        }
                    }

                    if (job.RecordedExpressionSheet != null)
                    {
                        var sheet = recorder.ResolveByName(job.RecordedExpressionSheet);
                        if (sheet != null)
                        {
                            sheet.pendingRecorder = pendingDataToCollect;
                            new FrameLocalsRecording(this, thread, i, frame, frameIndex, recorder.QueryResults(frame.Source.Selector, sheet));
                        }
                    }
                }
            }
        }

        // With no queries nothing would ever release, so completion is triggered directly.
        if (Tasks.Count == 0)
        {
            Complete();
            return;
        }
        // Every task is registered before any Record runs, so a task that finishes synchronously
        // cannot empty PendingTasks while others have not started.
        foreach (var task in Tasks.ToArray())
            task.Record();
    }
    void Complete()
    {
        // Prevent double completion or continuing after cancellation
        if (isDisposed || isCancelled)
            return;
        // Includes expressions with a non-null name from every task Start created.
        var records = Tasks.OfType<FrameLocalsRecording>().SelectMany(t => t.GetRecordedExpressions()).ToArray();
        continueExec(
            job.ResumeAfterRecording,
            new ItemsWithDuration(records, DateTime.Now - StartTime));
    }

    public void Assign(StepFlags flags)
    {
        isAssigned = true;
        Start();
    }
    /// <summary>
    /// While still active, it releases the process without resuming and without results, which
    /// cancels the session, and reports true; after that it reports false.
    /// </summary>
    public bool CanExecute()
    {
        if (isDisposed || isCancelled) return false;
        continueExec(false);
        return true;
    }
    public void Execute()
    {
    }

    /// <summary>
    /// The resume kind is Continue when continueAction is true and null otherwise.
    /// </summary>
    void continueExec(bool continueAction, ItemsWithDuration results = null)
    {
        if (isDisposed || isCancelled) return;

        // Mark as globally cancelled immediately to stop any async callbacks
        isCancelled = true;

        recorder.Apply(new EventReleaseRequest(continueAction ? DebugResumeKind.Continue : null, null, false), results);
    }

    private abstract class PendingRecording
    {
        protected readonly RecordingSession session;
        private readonly int _threadIndex;
        private readonly int _frameIndex;

        public abstract void Record();
        public int ThreadIndex => _threadIndex;
        public int FrameIndex => _frameIndex;

        protected PendingRecording(RecordingSession session, int threadIndex, int frameIndex)
        {
            this.session = session;
            _threadIndex = threadIndex;
            _frameIndex = frameIndex;
            session.Tasks.Add(this);
            session.PendingTasks.Add(this);
        }
        /// <summary>
        /// The last task to release triggers Complete; a repeated call does nothing because
        /// Complete and continueExec check isCancelled.
        /// </summary>
        protected void ReleasePending()
        {
            session.PendingTasks.Remove(this);
            if (session.PendingTasks.Count == 0)
                session.Complete();
        }
    }

    /// <summary>
    /// Waits for a DebugValue to receive a non-null Value and then notifies its owner.
    /// </summary>
    private class DeferredWatch : IOptionHolder
    {
        protected readonly IMessageHandler owner;
        private readonly DebugValue payload;
        private bool hasErrors;

        public DebugValue Payload => payload;

        public bool HasWarnings
        {
            // NodeFlag.Error clear is reported as a warning; values with the flag set are skipped by
            // OnWatchesReceived.
            get { ValueInfo p = Payload.Value; return p != null && (p.Flags & NodeFlag.Error) == 0; }
        }

        public bool HasErrors
        {
            get { return hasErrors; }
            private set { hasErrors = value; }
        }

        public DeferredWatch(IMessageHandler owner, DebugValue payload)
        {
            this.owner = owner;
            this.payload = payload;
            // A value already present at creation counts as done, so owners do not wait for it.
            HasErrors = payload.Value != null;
            Payload.Changed += OnPayloadChanged;
        }

        /// <summary>
        /// Unsubscribes before notifying, so the owner is called at most once for each watch.
        /// </summary>
        void OnPayloadChanged(object sender, NodeChangedEventArgs e)
        {
            if (Payload.Value != null)
            {
                HasErrors = true;
                Payload.Changed -= OnPayloadChanged;
                owner.Handle(this);
            }
        }
    }

    private class FrameLocalsRecording : PendingRecording, IMessageHandler
    {
        private readonly DebugThread thread;
        private readonly IStackFrame frame;
        private readonly IDeferredResult<DebugValue[]> watches;
        public DebugThread Thread => thread;
        public IStackFrame Frame => frame;
        public IDeferredResult<DebugValue[]> Watches => watches;

        private readonly HashSet<IOptionHolder> pendingWatches = new HashSet<IOptionHolder>();
        private readonly List<WatchRecording> recordings = new List<WatchRecording>();

        public FrameLocalsRecording(RecordingSession session, DebugThread thread, int threadIndex, IStackFrame frame, int frameIndex, IDeferredResult<DebugValue[]> watches) : base(session, threadIndex, frameIndex)
        {
            this.thread = thread;
            this.frame = frame;
            this.watches = watches;
        }

        public override void Record()
        {
            AsyncExtensions.WhenCompleted(Watches, OnWatchesReceived);
        }

        /// <summary>
        /// Called by each WatchRecording once its value arrives; the task releases when the last
        /// pending watch is removed.
        /// </summary>
        public void Handle(IOptionHolder holder)
        {
            pendingWatches.Remove(holder);
            if (pendingWatches.Count == 0)
                ReleasePending();
        }

        public IEnumerable<DebugInfo.RecordedExpression> GetRecordedExpressions()
        {
            return recordings.Select(r => r.ToRecord()).Where(r => r.GetExpression().Name != null);
        }

        /// <summary>
        /// A null result is treated as empty, which releases the task at once.
        /// </summary>
        private void OnWatchesReceived(DebugValue[] values)
        {
            foreach (var value in values ?? Array.Empty<DebugValue>())
            {
                var info = value.Value;
                // A null info counts as flags 0 and is therefore recorded.
                int flags = info == null ? 0 : (int)info.Flags;
                // Values with NodeFlag.Error set are not recorded at all.
                if ((flags & (int)NodeFlag.Error) == 0)
                {
                    var watch = new WatchRecording(this, this, value);
                    recordings.Add(watch);
                    // Watches whose value is already present are recorded but not waited for.
                    if (!watch.HasErrors)
                        pendingWatches.Add(watch);
                    // The watch is created, and so subscribed to Changed, before the Value field
                    // is requested.
                    value.RequestedFields |= FieldFlags.Value;
                }
            }
            if (pendingWatches.Count == 0)
                ReleasePending();
        }

        /// <summary>
        /// Ties a watched value to the thread and frame positions of the task that produced it.
        /// </summary>
        private class WatchRecording : DeferredWatch
        {
            private readonly FrameLocalsRecording recording;

            public WatchRecording(FrameLocalsRecording recording, IMessageHandler handler, DebugValue value) : base(handler, value)
            {
                this.recording = recording;
            }

            internal DebugInfo.RecordedExpression ToRecord()
            {
                // The thread and frame indices are Start's loop positions, not thread ids.
                return new DebugInfo.RecordedExpression(Payload, recording.ThreadIndex, recording.FrameIndex);
            }
        }
    }
}
