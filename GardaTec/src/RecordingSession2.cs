/*
 * Manages a live recording of tracepoint events to a session file under the workspace, or a trace
 * that was already recorded and is reached through a debugger frame. It exposes whichever one is
 * active to viewers, watches, navigation and the status bar. Attach chooses between the loaded
 * trace and a live recording and creates the per-session watch objects, and Shutdown tears them
 * down in a set order. Tracepoint hits come in through ITracepointSink and are replayed into the
 * recorder on a background RecordingTask. Saved session files are listed newest first and pruned
 * to the cleanup threshold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Debugging;
using Dravidor.IDE.Framework.Debugging.Recording;
using DravidorDevTools.Debugging;
using DravidorDevTools.Debugging.Tracing;
using DravidorDevTools.Debugging.Tracing.Annotations;
using DravidorDevTools.Documents;
using DravidorDevTools.FileFormats.TraceFiles;

public class RecordingSession2 : ITracepointSink
{
    /// <summary>
    /// GetSortedDebugSessionsInDirectory matches the literal pattern "*.dbgsession", so changing
    /// this extension alone would hide new recordings from the saved list.
    /// </summary>
    public const string SessionFileExtension = ".dbgsession";

    /// <summary>
    /// Created once in the constructor. Attach connects it to the current WatchExpressionManager,
    /// and Shutdown disconnects it by passing null.
    /// </summary>
    public readonly RecordManager Watches;

    /// <summary>
    /// Recreated on each Attach, given the loaded trace's stream when there is one, and disposed at
    /// the end of Shutdown.
    /// </summary>
    private SessionWriter _liveWatches;

    private DebugSessionManager _sessionManager;

    private MainWorkspace _mainWorkspace;

    private PreferenceStore<DebuggerGraphPreferences> _graphPreferences;

    private PreferenceStore<LiveWatchPreferences> _liveWatchPreferences;

    private PreferenceStore<DebugSessionRecordingPreferences> _recordingPrefs;

    private WatchExpressionManager _watchExpressions;

    /// <summary>
    /// Non-null only while a live recording is running. IsRecording and GetRecordingStatus depend
    /// on it, and ClearSelection acts only when it is set.
    /// </summary>
    private DebugSession _sessionRecorder;

    /// <summary>
    /// Set in Attach from a frame target. ActiveSession, SelectEvent, AddressResolver, EventData
    /// and Layout check it before falling back to the live recorder.
    /// </summary>
    private TraceFileSession _recordedSession;

    private RecordingTask _recordingTask;

    /// <summary>
    /// Null when the workspace has no root path, the folder is missing, or listing failed.
    /// </summary>
    private SessionFile[] _sessions;

    private IFlushable _statusRegistration;

    /// <summary>
    /// Incremented for each tracepoint batch that arrives while nothing is recording. Only the
    /// increment that yields 1 schedules the prompt, and Shutdown resets it to 0, so the user is
    /// asked once per debug session.
    /// </summary>
    private int _sessionRecordingCount;

    private AnnotationCollection _annotations;

    public bool HasLoadedTrace => _recordedSession != null;

    public event ValueChangedHandler<RecordingSession2, ISimplifiedTraceViewingSession> SessionChanged;

    public event EventHandler RecordingStarted;

    /// <summary>
    /// A loaded trace wins over the live recorder. The value is null when neither exists.
    /// </summary>
    public ISimplifiedTraceViewingSession ActiveSession => _recordedSession?.ViewingSession ?? _sessionRecorder?.ViewingSession;

    public bool IsRecording => _sessionRecorder != null;

    /// <summary>
    /// The setter marks the store dirty, writes the value and saves it. The new value takes effect
    /// on the next GetSortedDebugSessionsInDirectory run, not at once.
    /// </summary>
    public int CleanupThreshold
    {
        get
        {
            return ((PreferenceHolder<DebugSessionRecordingPreferences>)_recordingPrefs).Value.AutoCleanupThreshold;
        }
        set
        {
            _recordingPrefs.MarkUnsaved().AutoCleanupThreshold = value;
            _recordingPrefs.TrySaveIfDirty();
        }
    }

    public IFormattingSettingsProvider Recording => _sessionRecorder;

    /// <summary>
    /// Preference stores are fetched once here and kept. A workspace rename triggers a rescan of
    /// saved sessions through OnWorkspaceStateChanged.
    /// </summary>
    public RecordingSession2(DebugSessionManager sessionManager, MainWorkspace mainWorkspace)
    {
        _sessionManager = sessionManager;
        _mainWorkspace = mainWorkspace;
        _mainWorkspace.workspace.StateChanged += OnWorkspaceStateChanged;
        _graphPreferences = ((PreferenceProvider)_mainWorkspace.PreferencesFile).GetPreferences<DebuggerGraphPreferences>();
        _liveWatchPreferences = ((PreferenceProvider)_mainWorkspace.PreferencesFile).GetPreferences<LiveWatchPreferences>();
        _recordingPrefs = ((PreferenceProvider)_mainWorkspace.PreferencesFile).GetPreferences<DebugSessionRecordingPreferences>();
        Watches = new RecordManager(new DebuggerServices(_mainWorkspace.SettingsFile.GetPreferences<DebuggerExpressionSettings>(), ((PreferenceProvider)_mainWorkspace.PreferencesFile).GetPreferences<DebuggerExpressionPreferences>(), _graphPreferences));
    }

    private void OnWorkspaceStateChanged(ProjectWorkspace sender, SelectionEventArgs args)
    {
        if (args is SelectionEventArgs.NameChangedEventArgs)
        {
            RefreshSavedSessions();
        }
    }

    /// <summary>
    /// An empty root path clears the list at once. Otherwise the folder is scanned (and possibly
    /// pruned) on a background task, and only the completer replaces _sessions and pushes the array
    /// to the view manager, so GetSavedSessions returns the previous list until then.
    /// </summary>
    public void RefreshSavedSessions()
    {
        string debugSessionsRootDir = _mainWorkspace.workspace.CreateWorkspaceReference().RootPath;
        if (string.IsNullOrEmpty(debugSessionsRootDir))
        {
            _sessions = null;
            return;
        }
        string sessionDir = Path.Combine(debugSessionsRootDir, "RecordedDebugSessions");
        _mainWorkspace.ProductVersion.RunBackgroundTaskWithInvokedCompleter<SessionFile[]>(context => GetSortedDebugSessionsInDirectory(sessionDir), results =>
        {
            _sessions = results;
            _mainWorkspace.workspace.ViewManager.ApplyChanges(_mainWorkspace, results);
        }, null);
    }

    /// <summary>
    /// Watches are disconnected before their manager is disposed. The recording task is completed
    /// with 1000 as its wait limit before the counter is reset. SessionChanged is raised with null
    /// before the loaded trace is dropped.
    /// </summary>
    internal void Shutdown()
    {
        Watches.ConnectWatches(null);
        DisposeHelper.Dispose(ref _watchExpressions);
        DisposeHelper.Dispose(ref _statusRegistration);
        _recordingTask?.CompleteAndWait(1000);
        _recordingTask = null;
        _sessionRecordingCount = 0;
        SessionChanged?.Invoke(this, null);
        _recordedSession = null;
        if (_sessionRecorder != null)
        {
            // SaveWatchValues is hooked only when the writer holds values, and before the final
            // refresh and disposal. _liveWatches is disposed only after the recorder, so the
            // handler can still read from it.
            if (_liveWatches?.HasRecordedValues() ?? false)
            {
                _sessionRecorder.TraceDataReceived += SaveWatchValues;
            }
            _sessionRecorder.RefreshWithAnnotations(Annotations?.GetUpdatedSet(true));
            DisposeHelper.Dispose(ref _sessionRecorder);
            // Rescans after the recorder is disposed so the just-finished file is listed.
            RefreshSavedSessions();
        }
        DisposeHelper.Dispose(ref _liveWatches);
        Annotations = null;
    }

    /// <summary>
    /// Returns files newest first, or null if the folder is missing or anything outside a single
    /// delete throws. With a threshold of zero or less, nothing is deleted.
    /// </summary>
    private SessionFile[] GetSortedDebugSessionsInDirectory(string dirPath)
    {
        try
        {
            if (!Directory.Exists(dirPath))
            {
                return null;
            }
            DirectoryInfo directoryInfo = new DirectoryInfo(dirPath);
            List<SessionFile> list = directoryInfo.GetFiles("*.dbgsession").OrderByDescending((FileInfo file) => file.LastWriteTime).Select((FileInfo file) => new SessionFile(file.FullName))
                .ToList();
            int autoCleanupThreshold = ((PreferenceHolder<DebugSessionRecordingPreferences>)_recordingPrefs).Value.AutoCleanupThreshold;
            if (autoCleanupThreshold > 0 && list.Count > autoCleanupThreshold)
            {
                // Only unprotected files count toward the excess, and deletion walks from the
                // oldest end toward newer files. With a threshold of 5 and 8 files (1 protected),
                // deletionsLeft is 7-5=2 and the two oldest unprotected files go. With 6 files (2
                // protected), it is 4-5=-1 and nothing is deleted. A failed delete is not counted,
                // so the next newer unprotected file is tried.
                for (int deletionsLeft = list.Count((SessionFile item) => !item.IsProtected) - autoCleanupThreshold, index = list.Count - 1; index >= 0 && deletionsLeft > 0; index--)
                {
                    SessionFile sessionFile = list[index];
                    if (!sessionFile.IsProtected)
                    {
                        try
                        {
                            File.Delete(sessionFile.Path);
                            list.RemoveAt(index);
                            deletionsLeft--;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return list.ToArray();
        }
        catch
        {
            return null;
        }
    }

    public IDebugSessionHandle CurrentTrace => _recordedSession?.SourceLocations;

    /// <summary>
    /// The first SessionTarget among the debugger frames decides the mode. If one exists, its trace
    /// is loaded, its last annotation set is restored, and listeners are told. Automatic recording
    /// starts only when no trace was loaded and the workspace asks for recordings.
    /// </summary>
    internal void Attach(DebugSession2 session)
    {
        DisposeHelper.Dispose(ref _watchExpressions);
        DebuggerService[] frames = _mainWorkspace.debugger.Frames;
        ReportingSession.SessionTarget target = frames?.OfType<ReportingSession.SessionTarget>().FirstOrDefault();
        if (target != null)
        {
            _recordedSession = target.Reporter;
            RecordedEventAnnotationCollection annotationSet = _recordedSession.LastAnnotationSet;
            if (annotationSet != null)
            {
                CreateAnnotations(annotationSet);
            }
            SessionChanged?.Invoke(this, _recordedSession.ViewingSession);
        }
        // Gets the loaded trace's stream, or null when recording live or not at all.
        _liveWatches = new SessionWriter(_mainWorkspace.ProductVersion, _graphPreferences, _liveWatchPreferences, _recordedSession?.OpenStream());
        _watchExpressions = new WatchExpressionManager(_sessionManager, _mainWorkspace.ProductVersion, _mainWorkspace.Documents, _liveWatches);
        Watches.ConnectWatches(_watchExpressions);
        _statusRegistration = _mainWorkspace.StatusBar.AddItem(GetRecordingStatus, 1);
        if (target == null && _mainWorkspace.workspace.RecordDebugSessions)
        {
            StopAndStartNewRecording();
        }
    }

    /// <summary>
    /// Throws if a recorder already exists. The RecordingTask and the RecordingStarted event are
    /// created and raised even when the workspace has no root path; in that case no recorder is
    /// made, and later tracepoint batches return early.
    /// </summary>
    private void StopAndStartNewRecording()
    {
        if (_sessionRecorder != null)
        {
            throw new Exception("The debug session is already being recorded");
        }
        _recordingTask = new RecordingTask(null);
        string workspaceDir = _mainWorkspace.workspace.CreateWorkspaceReference().RootPath;
        if (!string.IsNullOrEmpty(workspaceDir))
        {
            string text = Path.Combine(workspaceDir, "RecordedDebugSessions");
            if (!Directory.Exists(text))
            {
                Directory.CreateDirectory(text);
            }
            // The file name is the local time down to the second plus the extension.
            string fileName = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + SessionFileExtension;
            string outputFileName = Path.Combine(text, fileName);
            _sessionRecorder = new DebugSession(outputFileName, _mainWorkspace);
            SessionChanged?.Invoke(this, _sessionRecorder.ViewingSession);
        }
        RecordingStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A live recorder reports its own status. A loaded trace shows the default (empty) status.
    /// Otherwise the bar shows that the session is not recorded.
    /// </summary>
    private StatusText GetRecordingStatus()
    {
        DebugSession obj = _sessionRecorder;
        if (obj != null)
        {
            return obj.GetRecordingStatus();
        }
        if (_recordedSession != null)
        {
            return default(StatusText);
        }
        return new StatusText(null, "Debug session is not recorded");
    }

    internal void SetRecordingEnabled(bool enable)
    {
        _liveWatches?.SetEnabled(enable);
        _watchExpressions?.UpdateAll();
    }

    /// <summary>
    /// Returns null when no live recording is running.
    /// </summary>
    internal IDebuggerSession GetSelectionFor(ResumeTraceEvent traceEvent, DebugProcess process)
    {
        return _sessionRecorder?.CreateEvaluationContext(traceEvent, process);
    }

    public SessionFile[] GetSavedSessions()
    {
        return _sessions;
    }

    /// <summary>
    /// Empty or null batches are ignored. The counter is changed with Interlocked, and the prompt
    /// runs later through Schedule, so batches that arrive before the user accepts are dropped.
    /// </summary>
    void ITracepointSink.OnTracepointsReceived(GigatracepointHit[] receivedTracepoints, IAddressResolver options)
    {
        if (receivedTracepoints.IsNullOrEmpty())
        {
            return;
        }
        if (_sessionRecorder == null && Interlocked.Increment(ref _sessionRecordingCount) == 1)
        {
            _mainWorkspace.ProductVersion.Schedule(delegate
            {
                // ActiveSession is checked again when the scheduled prompt runs, since a recording
                // or loaded trace may exist by then.
                if (ActiveSession == null && (_mainWorkspace.Documents?.AskYesNo("The target produced a tracepoint event, but the debug session is not being recorded.\r\nWould you like to start recording it now?") ?? false))
                {
                    StopAndStartNewRecording();
                }
            });
        }
        // The recorder is copied to a local so the queued work uses the recorder present when the
        // batch arrived.
        DebugSession sessionRecorder = _sessionRecorder;
        if (sessionRecorder == null)
        {
            return;
        }
        _recordingTask?.Enqueue(delegate
        {
            // An exception stops the rest of this batch but is swallowed, so the task keeps
            // running later batches.
            try
            {
                foreach (GigatracepointHit tracepoint in receivedTracepoints)
                {
                    sessionRecorder.HandleGigatracepoint(tracepoint, options);
                }
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Has no effect; the message is discarded.
    /// </summary>
    public void SetStatusText(string msg)
    {
    }

    /// <summary>
    /// Looks in the loaded trace first, then the live recorder. If neither has the number,
    /// ClearSelection runs, which does nothing unless recording live.
    /// </summary>
    public void SelectEvent(int seqNum)
    {
        ITraceEvent traceEvent = _recordedSession?.GetEvent(seqNum);
        if (traceEvent == null)
        {
            traceEvent = _sessionRecorder?.GetTraceEvent(seqNum);
        }
        ITraceEvent selectedEvent = traceEvent;
        if (selectedEvent != null)
        {
            ActiveSession?.Navigator?.SetSelectedEvents(TraceSession.Default, false, new ITraceEvent[] { selectedEvent });
            return;
        }
        ClearSelection();
    }

    private IDebugAddressResolver AddressResolver
    {
        get
        {
            IDebugAddressResolver addressResolver = _recordedSession?.AddressMapper;
            if (addressResolver == null)
            {
                DebugSession sessionRecorder = _sessionRecorder;
                if (sessionRecorder == null)
                {
                    return null;
                }
                addressResolver = sessionRecorder.EventRecorder;
            }
            return addressResolver;
        }
    }

    /// <summary>
    /// Null and resume events clear the override location. Any other event becomes a recorded event
    /// built with the current AddressResolver and EventData.
    /// </summary>
    public void SetCurrentEvent(ITraceEvent traceEvent)
    {
        if (traceEvent == null || traceEvent is ResumeTraceEvent)
        {
            _mainWorkspace.debugger.SetOverrideLocation(null);
            return;
        }
        _mainWorkspace.debugger.SetOverrideLocation(RecordedEventFactory.CreateEvent(_mainWorkspace, traceEvent, AddressResolver, EventData));
    }

    /// <summary>
    /// Asks only when there is no active session. The return value is whether one exists
    /// afterwards, so it is true without asking when a trace or recording is already there.
    /// </summary>
    public bool PromptForRecording()
    {
        if (ActiveSession == null && (_mainWorkspace.Documents?.AskYesNo("The debug session is not being recorded. Would you like to start recording it now?") ?? false))
        {
            StopAndStartNewRecording();
        }
        return ActiveSession != null;
    }

    /// <summary>
    /// Every kind other than Forward maps to Backward; Last does not use the direction. If
    /// navigation forward fails, the selection is cleared.
    /// </summary>
    internal void Step(HistoricalStepKind stepKind)
    {
        PromptForRecording();
        ReadMode direction = (stepKind == HistoricalStepKind.Forward) ? ReadMode.Forward : ReadMode.Backward;
        ITraceEventNavigator navigator = ActiveSession?.Navigator;
        if (navigator != null)
        {
            if (stepKind == HistoricalStepKind.Last)
            {
                // Last reads one event backward from a new iterator over all events and selects
                // whatever becomes current, if anything.
                TraceEventIterator events = ActiveSession.IterateAllEvents();
                ((IEventReader)events)?.ReadNextEvent(ReadMode.Backward);
                ITraceEvent traceEvent = (events == null) ? null : ((IEventReader)events).GetCurrentEvent();
                if (traceEvent != null)
                {
                    navigator.SetSelectedEvents(TraceSession.Default, false, new ITraceEvent[] { traceEvent });
                }
                return;
            }
            if (!navigator.Navigate(default(TraceNavigationTarget), direction) && stepKind == HistoricalStepKind.Forward)
            {
                ClearSelection();
            }
        }
    }

    public void ClearSelection()
    {
        if (_sessionRecorder != null)
        {
            ActiveSession?.Navigator?.SetSelectedEvents(TraceSession.Default, false, Array.Empty<ITraceEvent>());
        }
    }

    internal void ClearWatchValues(SessionOptions options)
    {
        // Only watch items for which IsEmpty() is false are reset, and only when the preference is on
        // and there is at least one such item.
        if (((PreferenceHolder<LiveWatchPreferences>)_liveWatchPreferences).Value.ClearValuesBeforeEntryPoint)
        {
            RecordManager.WatchItem[] items = Watches.GetSheets().SelectMany((RecordManager.GraphPreset preset) => preset.GetWatchItems().Where((RecordManager.WatchItem item) => !item.IsEmpty())).ToArray();
            if (items.Length != 0)
            {
                // WatchApplier resets the captured items' monitors when the options apply it.
                options.Add(new WatchApplier(items));
            }
        }
    }

    /// <summary>
    /// Returns null when Attach has not created a writer.
    /// </summary>
    internal DebugValue EvaluateWatch(WatchExpressionRequest expression)
    {
        return _liveWatches?.GetRecordedValue(expression);
    }

    /// <summary>
    /// Uses the same fallback as Layout and AddressResolver: the loaded trace's data first, then
    /// the live recorder's, else null.
    /// </summary>
    internal TraceReaderFactory EventData
    {
        get
        {
            TraceReaderFactory eventData = _recordedSession?.Annotations;
            if (eventData == null)
            {
                DebugSession sessionRecorder = _sessionRecorder;
                if (sessionRecorder == null)
                {
                    return null;
                }
                eventData = sessionRecorder.Options;
            }
            return eventData;
        }
    }

    internal TraceModel.Tracepoint2 Layout
    {
        get
        {
            TraceModel.Tracepoint2 layout = _recordedSession?.TraceEvents;
            if (layout == null)
            {
                DebugSession sessionRecorder = _sessionRecorder;
                if (sessionRecorder == null)
                {
                    return null;
                }
                layout = sessionRecorder.TraceData;
            }
            return layout;
        }
    }

    /// <summary>
    /// Set only by CreateAnnotations and cleared in Shutdown. Shutdown passes its updated set to
    /// the recorder's final refresh.
    /// </summary>
    public AnnotationCollection Annotations
    {
        get
        {
            return _annotations;
        }
        private set
        {
            _annotations = value;
        }
    }

    /// <summary>
    /// Returns null and keeps the old collection when there is no layout. Otherwise it replaces the
    /// collection, seeded with annotationSet when given, and tells the debugger that data changed.
    /// </summary>
    public AnnotationCollection CreateAnnotations(RecordedEventAnnotationCollection annotationSet = null)
    {
        if (Layout == null)
        {
            return null;
        }
        AnnotationCollection result = (Annotations = new AnnotationCollection(annotationSet));
        _mainWorkspace.debugger.NotifyDataChanged();
        return result;
    }

    /// <summary>
    /// Builds one lazily loading node per event from firstIndex up to CountEvents()-1. For example,
    /// firstIndex 3 with 5 events gives nodes 3 and 4. A firstIndex at or past the count gives an
    /// empty array. All nodes share one path resolver.
    /// </summary>
    internal IThreadView[] CreateEventNodes(DocumentRegistryBase registry, int firstIndex)
    {
        TraceModel.Tracepoint2 layout = Layout;
        if (layout == null)
        {
            return Array.Empty<IThreadView>();
        }
        DocumentPathResolver pathResolver = new DocumentPathResolver(layout);
        int count = layout.CountEvents();
        List<IThreadView> nodes = new List<IThreadView>();
        for (int i = firstIndex; i < count; i++)
        {
            nodes.Add(new VariableNode(layout, i, registry, EventData, pathResolver, _mainWorkspace.ProductVersion));
        }
        return nodes.ToArray();
    }

    /// <summary>
    /// Writes the live watch values into a compressed "vars" stream of Variables kind. The using
    /// block closes the stream even if the write throws.
    /// </summary>
    private void SaveWatchValues(ITraceFileAppender<TraceStreamKind> container)
    {
        using (Stream stream = container.CreateStream("vars", TraceStreamKind.Variables, CompressionAlgorithm.Compressed, 0, default(CompressionLevel), null, null))
        {
            _liveWatches?.WriteValues(stream);
        }
    }

    /// <summary>
    /// Apply resets the monitor of each captured item, skipping null monitors, and always returns
    /// true.
    /// </summary>
    private class WatchApplier : ICondition
    {
        private readonly RecordManager.WatchItem[] _items;

        public WatchApplier(RecordManager.WatchItem[] items)
        {
            _items = items;
        }

        public bool Apply()
        {
            foreach (RecordManager.WatchItem item in _items)
            {
                item.GetMonitor()?.Reset();
            }
            return true;
        }
    }

    /// <summary>
    /// Name is the file name without its extension. IsProtected is the low bit of the first byte of
    /// the file's mutable data. It is false when that data is empty, null or unreadable. Protected
    /// files are never deleted by cleanup and are not counted in its excess.
    /// </summary>
    public class SessionFile
    {
        public readonly string Name;

        public readonly string Path;

        public readonly bool IsProtected;

        public SessionFile(string path)
        {
            Path = path;
            Name = System.IO.Path.GetFileNameWithoutExtension(path);
            try
            {
                byte[] header = RecordedFileWriter.ReadMutableFileData(path);
                if (header != null && header.Length != 0)
                {
                    IsProtected = (header[0] & 1) != 0;
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Maps an event index to its document path through the layout it was built with.
    /// </summary>
    private class DocumentPathResolver : IPathResolver
    {
        private TraceModel.Tracepoint2 _layout;

        public DocumentPathResolver(TraceModel.Tracepoint2 layout)
        {
            _layout = layout;
        }

        public DocumentPath ResolvePath(int index)
        {
            return TraceFileSession.GetDocumentPath(_layout, index);
        }
    }

    /// <summary>
    /// Decodes its event only on the first Thread or Scope access and caches the result. Thread and
    /// Scope read from the cached result even when the decode produced nothing.
    /// </summary>
    private class VariableNode : IThreadView
    {
        private readonly int _index;

        private readonly TraceModel.Tracepoint2 _layout;

        private readonly DocumentRegistryBase _registry;

        private readonly TraceReaderFactory _eventData;

        private readonly DocumentPathResolver _pathResolver;

        private readonly UiDispatcher _dispatcher;

        private bool _loaded;

        private SchemaReadResult _result;

        public int Index => _index;

        public DebugInfo.DebugMethodInfo Thread => ReadSchema().GetMethodInfo();

        public EventReader Scope => ReadSchema().GetValueReader();

        public VariableNode(TraceModel.Tracepoint2 layout, int index, DocumentRegistryBase registry, TraceReaderFactory eventData, DocumentPathResolver pathResolver, UiDispatcher dispatcher)
        {
            _layout = layout;
            _registry = registry;
            _eventData = eventData;
            _pathResolver = pathResolver;
            _dispatcher = dispatcher;
            _index = index;
        }

        /// <summary>
        /// Returns null for every type.
        /// </summary>
        public string FormatTypeName(TypeInfo type)
        {
            return null;
        }

        private SchemaReadResult ReadSchema()
        {
            if (!_loaded)
            {
                // Decoding must happen on the dispatcher's thread; VerifyAccess checks this before
                // any work.
                _dispatcher.VerifyAccess();
                try
                {
                    // _loaded is set before decoding, so a failed or empty decode is not retried
                    // and _result stays at its default.
                    _loaded = true;
                    ITraceEvent traceEvent = TraceModel.GetEvent(_layout, Index);
                    if (traceEvent != null)
                    {
                        IStoredPhysicalTracepoint tracepoint = traceEvent.Tracepoint;
                        // Missing event data is read as an empty byte array.
                        TraceStream stream = new TraceStream(traceEvent.Data ?? Array.Empty<byte>(), 0, null);
                        TraceSchema schema = tracepoint.Schema as TraceSchema;
                        if (schema != null)
                        {
                            _result = schema.ReadEvent(tracepoint, ref stream, _eventData);
                            // Locations in the method info are rebased through the registry using
                            // the shared path resolver.
                            _registry.RebaseLocations(_result.GetMethodInfo(), _pathResolver);
                        }
                    }
                }
                catch
                {
                }
            }
            return _result;
        }
    }
}
