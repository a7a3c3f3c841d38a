/*
 * Checks open documents against their files on a background thread, then asks the user on the UI
 * thread whether to reload the ones found outdated. RequestCheck, layout changes,
 * ReportReadOnlyActivity and WaitForUiSync add prepared checks to _WaitingDocuments under its
 * lock. Each of them starts a worker thread if none is running. ProcessQueue drains the list, runs
 * the checks and passes the whole set to FinishCheck through the owner's scheduler. FinishCheck
 * shows one dialog for all pending files, completes each check, and either restarts the worker or
 * releases the threads blocked in WaitForUiSync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using Dravidor.IDE.GUI.DialogWindows;

public class DocumentChangeChecker
{
    private MainController _MelriLor;
    /// <summary>
    /// Set when a worker starts and cleared in FinishCheck; EnsureUpToDateWatchThread starts a new
    /// worker only while it is false.
    /// </summary>
    private bool _CheckThreadRunning;
    private const int PreferredBeforeIndex = 1;
    private const int PreferredAfterIndex = 1;
    /// <summary>
    /// Events of threads blocked in WaitForUiSync; FinishCheck sets them once no new worker has
    /// been started.
    /// </summary>
    private List<ManualResetEvent> _WaitingThreads;
    /// <summary>
    /// Number of open SuspendChecks scopes; above zero, RequestCheck, DockStateChanged and
    /// ReportReadOnlyActivity queue nothing.
    /// </summary>
    private int _NestedLevel;
    private DateTime _LastThrottledUpdate = DateTime.Now;
    private List<IBackgroundCheck> _WaitingDocuments = new List<IBackgroundCheck>();
    public DocumentChangeChecker(MainController MelriLor)
    {
        _MelriLor = MelriLor;
        _MelriLor.DockController.LayoutChanged += new System.EventHandler<LayoutChangedEventArgs2>(DockStateChanged);
    }

    public void RequestCheck(IProjectDocument document, System.TimeSpan delay)
    {
        // The modified state is reported even when checks are suspended or the delay is short,
        // since both early exits come after it.
        _MelriLor.core.Workspace.WorkspaceDescriptor?.ReportDocumentState(document.FullPath, VisualDocumentState.Kind.DocumentModified);
        if (_NestedLevel > 0)
            return;
        // Only delays over one second queue a check; a null from the preparation call queues
        // nothing and starts no worker.
        if (delay.TotalSeconds > 1)
        {
            lock (_WaitingDocuments)
            {
                var witem = document.PrepareForUpToDateCheckIfNotAlready();
                if (witem != null)
                {
                    _WaitingDocuments.Add(witem);
                    EnsureUpToDateWatchThread();
                }
            }
        }
    }

    void EnsureUpToDateWatchThread()
    {
        if (_CheckThreadRunning)
            return;
        new System.Threading.Thread(ProcessQueue).Start();
        _CheckThreadRunning = true;
    }

    void ProcessQueue()
    {
        // A set, so a check queued several times runs once per pass.
        var pendingChecks = new HashSet<IBackgroundCheck>();
        while (true)
        {
            lock (_WaitingDocuments)
            {
                var count = pendingChecks.Count;
                foreach (var d in _WaitingDocuments)
                    pendingChecks.Add(d);
                _WaitingDocuments.Clear();
                // The loop ends when a pass adds nothing new. For example, pass one takes A and B
                // (count 0 to 2) and runs both; if only A is queued again meanwhile, the count
                // stays at 2 and the loop ends without another run.
                if (pendingChecks.Count == count)
                    break;
            }

            // Every pass reruns all checks gathered so far, not only the ones just added.
            foreach (var t in pendingChecks)
            {
                try
                {
                    t.RunCheckFromBackgroundThread();
                }
                catch
                {
                }
            }
            // Checks that arrived during the run send the loop round again to merge them.
            lock (_WaitingDocuments)
                if (_WaitingDocuments.Count != 0)
                    continue;
            break;
        }

        _MelriLor.Owner.Scheduler.Invoke(() =>
        {
            FinishCheck(pendingChecks);
            return true;
        });
    }

    void FinishCheck(HashSet<IBackgroundCheck> dirtyDocuments)
    {
        try
        {
            // Only checks whose OutdatedState is Pending are listed; with none, no dialog is shown
            // and every check completes with a null reload.
            NamedItem[] outdatedFiles = dirtyDocuments.Where(d => d.OutdatedState == CheckState.Pending).Select(d => new NamedItem(d.Path.FileName)).ToArray();
            bool? reload = null;
            if (outdatedFiles.Length != 0)
                reload = DocumentConfirmationDialog.Run(_MelriLor.Owner, DocumentConfirmationDialog.ReloadProfile, outdatedFiles);
            foreach (var d in dirtyDocuments)
                d.CompleteFromMainThread(reload);
        }
        catch
        {
        }

        // Cleared before the queue is re-examined, so checks added while the dialog was open start
        // a fresh worker here.
        _CheckThreadRunning = false;
        lock (_WaitingDocuments)
        {
            if (_WaitingDocuments.Count > 0)
                EnsureUpToDateWatchThread();
        }

        // Waiters are released only when no worker was restarted; otherwise a later FinishCheck
        // releases them. Swapping in null lets the next WaitForUiSync start a new list.
        if (!_CheckThreadRunning)
        {
            foreach (var ev in Interlocked.Exchange(ref _WaitingThreads, null) ?? new List<ManualResetEvent>())
                ev.Set();
        }
    }

    void DockStateChanged(object sender, LayoutChangedEventArgs2 e)
    {
        if (_NestedLevel > 0)
            return;
        // Queues only on the first event after more than a second of quiet; the timestamp moves on
        // every event, so a burst of changes less than a second apart queues once at most.
        if ((DateTime.Now - _LastThrottledUpdate).TotalSeconds > 1)
            QueueVisibleDocuments();
        _LastThrottledUpdate = DateTime.Now;
    }

    void QueueVisibleDocuments()
    {
        var docs = _MelriLor.core.documents.AllDocuments;
        lock (_WaitingDocuments)
        {
            // The worker is started even if nothing was added; it then finishes with an empty set,
            // which still releases WaitForUiSync waiters.
            _WaitingDocuments.AddRange(docs.Select(d => d.PrepareForUpToDateCheckIfNotAlready()).WhereNotNull());
            EnsureUpToDateWatchThread();
        }
    }

    public IDisposable SuspendChecks()
    {
        // Nested scopes stack, so checks resume only after the last DisposeHelper hands back to
        // EndOverrideThrottledUpdates.
        System.Threading.Interlocked.Increment(ref _NestedLevel);
        return new DisposeHelper(EndOverrideThrottledUpdates);
    }

    /// <summary>
    /// Total display time per document path, guarded by its own lock.
    /// </summary>
    readonly Dictionary<DocumentPath, TimeSpan> _ViewTimes = new Dictionary<DocumentPath, TimeSpan>();

    /// <summary>
    /// Something is about to read the documents without the user looking at them (a remote request):
    /// the visible documents are checked against their files first, unless checks are suspended.
    /// </summary>
    public void ReportReadOnlyActivity()
    {
        if (_NestedLevel > 0)
            return;
        QueueVisibleDocuments();
    }

    /// <summary>Adds the time a document was shown in its tab (from opening to closing) to its total for the session.</summary>
    public void RecordViewTime(IProjectDocument doc, TimeSpan shown)
    {
        var path = doc.FullPath;
        lock (_ViewTimes)
            _ViewTimes[path] = (_ViewTimes.TryGetValue(path, out var total) ? total : TimeSpan.Zero) + shown;
    }

    public void NotifyDocumentSaved(IProjectDocument doc)
    {
        _MelriLor.core.Workspace.WorkspaceDescriptor?.ReportDocumentState(doc.FullPath, VisualDocumentState.Kind.BackgroundModification);
    }

    public void WaitForUiSync()
    {
        ManualResetEvent ev = new ManualResetEvent(false);
        // The scheduled delegate registers the event and queues checks; the caller blocks until
        // FinishCheck sets the event.
        _MelriLor.core.ProductVersion.Schedule(delegate
        {
            if (_WaitingThreads == null)
                _WaitingThreads = new List<ManualResetEvent>();
            _WaitingThreads.Add(ev);
            QueueVisibleDocuments();
        });
        ev.WaitOne();
    }

    void EndOverrideThrottledUpdates()
    {
        System.Threading.Interlocked.Decrement(ref _NestedLevel);
    }
}
