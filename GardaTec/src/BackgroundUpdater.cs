/*
 * Runs one ScopedEditPlanner at a time on its own thread and commits the result back through the
 * engine's dispatcher. Enqueue keeps at most one waiting planner per kind, one with edited files
 * and one without, and a waiting edited-file planner always starts first. When a worker finishes,
 * the next waiting planner starts before any status is settled, so LastError and a deferred step
 * resolve only once nothing is left to run. RequestUpdate lets a caller defer an editing step
 * until that point.
 */
using Dravidor.Core.Tools;
using System;
using System.Threading;

class BackgroundUpdater : IDisposable
{
    private AIEditingEngine engine;
    private ScopedEditPlanner pendingEditedPlanner;
    private ScopedEditPlanner pendingPlanner;
    /// <summary>
    /// Step and flag recorded by RequestUpdate, passed to session.StartStep once the queue drains
    /// without an exception.
    /// </summary>
    private AiEditSession.StepAction? pendingStep;
    private bool pendingStepFlag;
    private bool isUpdating;
    private UpdateWorker worker;
    private StatusReport lastError;
    private bool disposed;
    private readonly AiEditSession session;

    public BackgroundUpdater(AiEditSession session)
    {
        engine = session.host;
        this.session = session;
    }

    public bool IsUpdating
    {
        get => isUpdating;
        private set => isUpdating = value;
    }

    /// <summary>
    /// The next planner starts first; if one did, error reporting and the deferred step wait for
    /// that worker's own finish. A cancellation clears LastError instead of reporting it. The
    /// deferred step runs only when the last worker ended with no exception and the updater is not
    /// disposed, yet IsUpdating is cleared either way.
    /// </summary>
    private void OnWorkerFinished(UpdateWorker finishedWorker, Exception exc)
    {
        worker = null;
        StartNext();
        if (worker == null)
        {
            if (exc != null && !(exc is OperationCanceledException))
                LastError = new StatusReport(exc);
            else
                LastError = null;
            if (IsUpdating)
            {
                IsUpdating = false;
                if (exc == null && !disposed)
                {
                    session.StartStep(pendingStep, true, pendingStepFlag);
                    pendingStep = null;
                    pendingStepFlag = false;
                }
            }
        }
    }

    public event ValueChangedHandler<BackgroundUpdater, StatusReport> ErrorChanged;

    public StatusReport LastError
    {
        get => lastError;
        private set
        {
            lastError = value;
            ErrorChanged?.Invoke(this, value);
        }
    }

    public void Enqueue(ScopedEditPlanner planner)
    {
        // Only callable on the UI thread; a newer planner of the same kind replaces an earlier one
        // still waiting.
        if (!engine.Services.IsOnUiThread) throw new InvalidOperationException("BackgroundUpdater.Enqueue must be called on the UI thread");
        if (planner.HasEditedFiles)
            pendingEditedPlanner = planner;
        else
            pendingPlanner = planner;
        var current = worker;
        if (current != null)
        {
            // An edited-file planner force-stops the running worker; otherwise Stop leaves a
            // worker running if its own planner has edited files. When the worker finishes, the
            // waiting planner starts.
            current.Stop(planner.HasEditedFiles);
            return;
        }
        StartNext();
    }

    private void StartNext()
    {
        ScopedEditPlanner next = null;
        // Exchange takes the planner and empties its slot in one step.
        if (pendingEditedPlanner != null)
            next = Interlocked.Exchange(ref pendingEditedPlanner, null);
        else if (pendingPlanner != null)
            next = Interlocked.Exchange(ref pendingPlanner, null);
        if (next != null && !disposed)
        {
            LastError = new StatusReport("Updating...", -1d);
            worker = new UpdateWorker(next, this);
            worker.Begin();
        }
    }

    /// <summary>
    /// Records the step and returns Queued only while a worker runs; with no worker it changes
    /// nothing and returns Rejected.
    /// </summary>
    public UpdateResult RequestUpdate(AiEditSession.StepAction? step, bool flag)
    {
        if (worker != null)
        {
            pendingStep = step;
            pendingStepFlag = flag;
            IsUpdating = true;
            return UpdateResult.Queued;
        }
        return UpdateResult.Rejected;
    }

    public void Dispose()
    {
        // Once set, StartNext starts no further worker and the deferred step is never started.
        disposed = true;
        worker?.Stop(true);
    }

    public bool CancelPending()
    {
        // Clears the deferral so no step runs, restores ReadWriteAll status flags, and cancels the
        // running worker at most once through TryAbort.
        IsUpdating = false;
        session.ApplyStatusFlags(Capabilities.ReadWriteAll);
        return worker?.TryAbort() ?? false;
    }

    private class UpdateWorker : BackgroundTaskBase, TaskContext, CancellationRegistration, CancelFlag
    {
        private ScopedEditPlanner planner;
        private BackgroundUpdater owner;
        private readonly Thread thread;
        private bool aborted;

        public UiDispatcher Dispatcher => owner.engine.Services;

        public UpdateWorker(ScopedEditPlanner planner, BackgroundUpdater owner)
        {
            this.planner = planner;
            this.owner = owner;
            thread = new Thread(Run);
        }

        /// <summary>
        /// Runs on the worker thread. Whether planner.Run throws or not, the finally posts the rest
        /// to the dispatcher, which commits only if CheckIfStopped is false and nothing was thrown,
        /// and always calls OnWorkerFinished with any exception from either stage.
        /// </summary>
        private void Run()
        {
            Exception e = null;
            try
            {
                planner.Run(this);
                return;
            }
            catch (Exception ex) { e = ex; }
            finally
            {
                owner.engine.Services.Async(() =>
                {
                    try
                    {
                        if (!CheckIfStopped() && e == null)
                            planner.CommitRequest();
                        return;
                    }
                    catch (Exception ex) { e = ex; }
                    finally
                    {
                        owner.OnWorkerFinished(this, e);
                    }
                }, DispatchPriority.Normal);
            }
        }

        /// <summary>
        /// A non-forced stop never cancels a worker whose planner has edited files.
        /// </summary>
        public void Stop(bool force)
        {
            if (!force && planner.HasEditedFiles)
                return;
            base.Cancel();
        }

        internal void Begin() => thread.Start();

        public void ReportError(StatusReport report)
        {
            owner.LastError = report;
        }

        /// <summary>
        /// Progress takes the same path, so it also replaces LastError and raises ErrorChanged.
        /// </summary>
        public void ReportProgress(StatusReport report) => ReportError(report);

        internal bool TryAbort()
        {
            // Only the first call cancels and returns true; later calls return false.
            if (aborted)
                return false;
            aborted = true;
            base.Cancel();
            return true;
        }
    }

    public enum UpdateResult
    {
        Rejected = 0,
        Queued = 1,
    }
}
