/*
 * Coordinates symbol indexing and symbol searches for a workspace. BeginSearch cancels any active
 * session, creates a new SearchSession and hands its settings to IndexQueue. IndexQueue runs one
 * IndexBuilder at a time and forwards each state change to the sinks whose settings match. Indexes
 * are kept per language by SymbolCacheManager under a cache folder derived from the workspace
 * name. DocumentLookup serves document text and metadata, preferring documents the context factory
 * already holds over reading them through the file provider. CurrentSymbols exposes an explicitly
 * activated source, or else the builder currently running.
 */
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework;
using DravidorDevTools.Documents;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class SymbolIndexService : SearchBase, IPresenterItem, IIndexService
{
    private readonly ProjectWorkspace _workspace;
    private readonly ISourceContextFactory _contextFactory;
    internal readonly UiDispatcher dispatcher;
    internal readonly SearchSettings searchSettings;
    private readonly DocumentLanguageService _languageService;
    /// <summary>
    /// Passed by ref to DisposeHelper.Dispose, which a readonly field would not allow outside the
    /// constructor.
    /// </summary>
    private SymbolCacheManager _cacheManager;
    private readonly IndexQueue _queue;
    private SearchSession _activeSession;
    /// <summary>
    /// Set by SetActiveSource and cleared when that source reports invalidation; while set, it
    /// takes precedence over the queue's running builder.
    /// </summary>
    private IndexSource _activeSource;

    public SymbolIndexService(SystematicScope scope, ProjectWorkspace workspace, ISourceContextFactory contextFactory, UiDispatcher dispatcher, FileSystemDocumentProvider fileProvider, SearchSettings searchSettings, DocumentLanguageService languageService)
        : base(scope)
    {
        _workspace = workspace;
        _queue = new IndexQueue(this);
        _workspace.StateChanged += OnWorkspaceStateChanged;
        _contextFactory = contextFactory;
        this.dispatcher = dispatcher;
        this.searchSettings = searchSettings;
        _languageService = languageService;
        // The cache manager starts without a path, so GetIndex throws until a workspace name
        // change sets CachePath.
        _cacheManager = new SymbolCacheManager(SystematicNode.AddTarget("SymbolIndexes", null), fileProvider);
    }

    public event EventHandler CacheLocationChanged;

    private void OnWorkspaceStateChanged(ProjectWorkspace sender, SelectionEventArgs e)
    {
        if (e is SelectionEventArgs.NameChangedEventArgs nameChanged)
        {
            // Waits (with a limit of 5000) for the current symbol set before moving the cache,
            // because changing CachePath disposes every cached index entry. A new name of X gives
            // X/SymbolCache; a null name leaves no cache path.
            CurrentSymbols?.WaitForCompletion(5000);
            _cacheManager.CachePath = nameChanged.NewName == null ? null : Path.Combine(nameChanged.NewName, "SymbolCache");
            CacheLocationChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    bool _disposed;

    public override void Dispose()
    {
        // The flag is set first, so EnsureNotDisposed rejects new queue requests while the base
        // and the cache manager are being torn down.
        _disposed = true;
        base.Dispose();
        DisposeHelper.Dispose(ref _cacheManager);
    }

    /// <summary>Refuses work once the service was disposed (the workspace closed).</summary>
    internal void EnsureNotDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(SymbolIndexService));
    }

    internal int ParallelThreadCount
    {
        // Capped by both the CPU count and the configured maximum: 8 processors with a maximum of
        // 4 gives 4, while 2 processors with a maximum of 4 gives 2.
        get { return Math.Min(Environment.ProcessorCount, searchSettings.MaximumThreadCount); }
    }

    public event EventHandler Changed;

    public ISymbolSet CurrentSymbols
    {
        get
        {
            ISymbolSet s = _activeSource;
            return s ?? _queue.Current;
        }
    }

    public ISearchSession ViewModel
    {
        get { return _activeSession; }
    }

    public int MaxResultsPerQuery
    {
        get { return searchSettings.MaximumSymbolResultsPerQuery; }
    }

    public event ValueChangedHandler<IPresenterItem, ISearchSession> ViewModelChanged;

    public void BeginSearch(IndexSettings settings, SearchTarget target)
    {
        // Cancelling the old session raises its Closed event, so the queue retires its requests
        // before viewers see the new session and indexing is scheduled for it.
        _activeSession?.Cancel();
        var session = new SearchSession(target, dispatcher);
        _activeSession = session;
        ViewModelChanged?.Invoke(this, session);
        ScheduleIndexing(settings, session);
    }

    public event NavigatorEventHandler<SymbolIndexService, SymbolGroup> ResultsPublished;

    public void PublishResults(string query, ISearchResult[] results)
    {
        // Only results implementing IExtendedProvider are kept. They are grouped by the node of
        // their location, and each group becomes one GlobalSymbolNode holding that group's
        // locations.
        var nodes = results.OfType<IExtendedProvider>()
            .GroupBy(r => r.Items.Node)
            .Select(g => new GlobalSymbolNode(g.ArraySelect(r => r.Items)))
            .ToArray();
        ResultsPublished?.Invoke(this, new SymbolGroup(query, nodes));
    }

    private void OnChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ScheduleIndexing(IndexSettings settings, IMessageSink sink)
    {
        _queue.Enqueue(settings, sink);
    }

    public void ResetCaches()
    {
        _cacheManager.ResetEntries();
    }

    internal IndexOperation ResolveIndex(string language, out DocumentLookup lookup, out IDocumentContainer[] containers, string key)
    {
        // Returns the per-language index operation together with a fresh document lookup and the
        // workspace's project objects. GetIndex throws when no cache path is set or the language
        // is null.
        IndexOperation operation = _cacheManager.GetIndex(language, _contextFactory.CreateIndexContext(), key);
        lookup = CreateLookup();
        containers = _workspace.ProjectObjects;
        return operation;
    }

    public DocumentLookup CreateLookup()
    {
        // Built from the documents the context factory currently returns, with the file-system
        // resolver answering for any path not among them.
        return new DocumentLookup(_contextFactory.GetDocuments(default(DocumentPath), true), _cacheManager.resolver);
    }

    public void SetActiveSource(IndexSource source)
    {
        // A null or inactive source is ignored and leaves the current active source unchanged.
        if (source == null || !source.IsActive())
            return;

        _activeSource = source;
        EventHandler handler = null;
        // The handler removes itself on the first invalidation and clears _activeSource only if no
        // newer source has replaced it since. Changed fires both on activation and on
        // invalidation.
        handler = (sender, e) =>
        {
            source.RemoveInvalidatedHandler(handler);
            if (_activeSource == source)
                _activeSource = null;
            Changed?.Invoke(this, EventArgs.Empty);
        };
        source.AddInvalidatedHandler(handler);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal class DocumentInfoProvider : IDocumentResolver2
    {
        private FileSystemDocumentProvider _provider;

        public DocumentInfoProvider(FileSystemDocumentProvider provider)
        {
            _provider = provider;
        }

        public DateTime GetModifiedTime(DocumentPath path)
        {
            return _provider.GetLastWriteTime(path);
        }

        public DocumentInfo GetDocument(DocumentPath path)
        {
            return _provider.ReadDocument(path, 0);
        }

        public DocumentPath ResolvePath(DocumentPath path)
        {
            // A path that cannot be normalized is returned unchanged instead of failing the
            // caller.
            try
            {
                return _provider.NormalizePath(path);
            }
            catch
            {
                return path;
            }
        }
    }

    private class SymbolCacheManager : IDisposable
    {
        private ICommandGroup _group;
        public readonly DocumentInfoProvider resolver;
        private string _cachePath;
        /// <summary>
        /// One index entry per language name, created on demand by GetIndex and disposed together
        /// when the cache path changes or the manager is disposed.
        /// </summary>
        private Dictionary<string, IndexEntry> _entries = new Dictionary<string, IndexEntry>();

        public SymbolCacheManager(ICommandGroup group, FileSystemDocumentProvider fileProvider)
        {
            _group = group;
            resolver = new DocumentInfoProvider(fileProvider);
        }

        public string CachePath
        {
            get { return _cachePath; }
            set
            {
                // Setting the same path does nothing. Any other value, null included, disposes and
                // drops every entry, since their storage was combined from the old path.
                if (value == _cachePath)
                    return;
                _cachePath = value;
                DisposeHelper.DisposeAll(_entries.Values);
                _entries.Clear();
            }
        }

        public void Dispose()
        {
            DisposeHelper.DisposeAll(_entries.Values);
            _entries.Clear();
        }

        internal void ResetEntries()
        {
            // Resets entries in place and keeps them cached, whereas a path change disposes them.
            foreach (IndexEntry entry in _entries.Values)
                entry.Reset();
        }

        internal IndexOperation GetIndex(string language, IIndexContext context, string key)
        {
            if (_cachePath == null)
                throw new Exception("Cannot create a symbol cache without a saved workspace");
            if (language == null)
                throw new Exception("Unknown language for this file");

            // Each language gets its own storage subfolder; cache path C/SymbolCache and language
            // L give C/SymbolCache/L.
            if (!_entries.TryGetValue(language, out IndexEntry entry))
                _entries[language] = entry = new IndexEntry(_group.AddChild(language, null), resolver, new FileStorage(Path.Combine(_cachePath, language)));

            return entry.BeginOperation(context, key);
        }
    }

    public class DocumentLookup
    {
        private DocumentInfoProvider _resolver;
        private Dictionary<DocumentPath, DocumentInfo> _documents;

        internal DocumentLookup(DocumentInfo[] documents, DocumentInfoProvider resolver)
        {
            // Indexes the given documents by their own path, so later lookups match on that path.
            _documents = documents.ToOverridingDictionary(d => d.GetPath(), null);
            _resolver = resolver;
        }

        /// <summary>
        /// A known document answers from its own record; any other path gets a record with no flags
        /// and the provider's last write time.
        /// </summary>
        public DocumentRecord GetFileInfo(DocumentPath path)
        {
            lock (_documents)
            {
                if (_documents.TryGetValue(path, out DocumentInfo info))
                    return info.Record;
            }
            // The provider is consulted after the lock is released, so file access does not block
            // other lookups.
            return new DocumentRecord(path, DocumentFlags.None, _resolver.GetModifiedTime(path));
        }

        public DocumentInfo GetDocument(DocumentPath path)
        {
            lock (_documents)
            {
                if (_documents.TryGetValue(path, out DocumentInfo info))
                    return info;
            }
            return _resolver.GetDocument(path);
        }

        public DocumentPath GetCanonicalPath(DocumentPath path)
        {
            lock (_documents)
            {
                if (_documents.TryGetValue(path, out DocumentInfo info))
                    return info.GetPath();
            }
            return _resolver.ResolvePath(path);
        }
    }

    /// <summary>
    /// Runs one IndexBuilder at a time for the most recently queued settings. Requests move from
    /// _pending to _finished when their sink closes, when a final state reaches them, or when a
    /// started run ends. ReleaseFinished disposes the sinks of finished requests.
    /// </summary>
    private class IndexQueue
    {
        private readonly SymbolIndexService _owner;
        private IndexBuilder _current;
        /// <summary>
        /// Both lists are guarded by locking _pending.
        /// </summary>
        private List<QueuedRequest> _pending = new List<QueuedRequest>();
        private List<QueuedRequest> _finished = new List<QueuedRequest>();

        public IndexQueue(SymbolIndexService owner)
        {
            _owner = owner;
        }

        public ISymbolSet Current
        {
            get { return _current; }
        }

        public void Enqueue(IndexSettings settings, IMessageSink sink)
        {
            if (settings == null || sink == null)
                throw new ArgumentNullException();

            _owner.EnsureNotDisposed();
            // Subscribing to Closed lets a cancelled sink leave _pending before any further
            // results reach it.
            sink.Closed += OnSinkClosed;

            lock (_pending)
            {
                _pending.Add(new QueuedRequest(sink, settings));
                // If the running builder already uses these exact settings (by reference), the new
                // sink simply joins it and receives its later state changes.
                if (_current != null && ReferenceEquals(_current.Settings, settings))
                    return;
            }

            // Otherwise the running build is asked to cancel, and OnIndexingCompleted starts the
            // next run when it ends; only when nothing is running does this call start one
            // directly.
            _current?.RequestCancel();
            if (_current == null)
                StartNext();
        }

        private void OnSinkClosed(IMessageSink sink, EventArgs e)
        {
            lock (_pending)
            {
                // Walks backwards so RemoveAt does not shift entries still to be visited; every
                // request of the sink is removed, not just the first one.
                for (int i = _pending.Count - 1; i >= 0; i--)
                {
                    if (ReferenceEquals(_pending[i].Consumer, sink))
                    {
                        _finished.Add(_pending[i]);
                        _pending.RemoveAt(i);
                    }
                }
            }
        }

        private void StartNext()
        {
            if (_current != null)
                throw new Exception("Another indexing operation is already active");

            // The most recently added request decides the settings of the next run.
            QueuedRequest request = _pending.LastOrDefault();
            DocumentLanguageService.ExtensionMatcher matcher = _owner._languageService.CreateExtensionMatcher(request.Request);
            // Without an extension matcher nothing can be indexed, so every pending request is
            // finished and its sink disposed at once.
            if (matcher == null)
            {
                lock (_pending)
                {
                    _finished.AddRange(_pending);
                    _pending.Clear();
                }
                ReleaseFinished();
                return;
            }

            var builder = new IndexBuilder(_owner, matcher, request.Request);
            builder.IndexingCompleted += OnIndexingCompleted;
            builder.IndexingStateChanged += OnIndexingStateChanged;
            _current = builder;
            builder.StartIndexing(null);
            _owner.OnChanged();
        }

        private void ReleaseFinished()
        {
            IMessageSink[] sinks;
            lock (_pending)
            {
                // Sinks are copied out under the lock and disposed after it is released, so
                // disposal code never runs while the lock is held.
                sinks = _finished.ArraySelect(r => r.Consumer);
                _finished.Clear();
            }
            DisposeHelper.DisposeAll(sinks);
        }

        private void OnIndexingStateChanged(IndexBuilder builder, IndexContext context)
        {
            // Collects every pending request using the builder's exact settings. On a final state
            // they leave _pending, are handed the context outside the lock, and are then queued
            // for disposal.
            var matching = new List<QueuedRequest>();
            lock (_pending)
            {
                for (int i = _pending.Count - 1; i >= 0; i--)
                {
                    if (ReferenceEquals(_pending[i].Request, builder.Settings))
                    {
                        matching.Add(_pending[i]);
                        if (context.IsFinal)
                            _pending.RemoveAt(i);
                    }
                }
            }

            foreach (QueuedRequest request in matching)
            {
                try
                {
                    request.Consumer.Handle(context);
                }
                catch (Exception ex)
                {
                    // A failing consumer is reported without stopping delivery to the remaining
                    // ones.
                    ErrorReporter.ReportException(_owner, ex, "failed to process results");
                }
            }

            if (context.IsFinal)
            {
                lock (_pending)
                    _finished.AddRange(matching);
            }
        }

        private void OnIndexingCompleted(IndexBuilder builder)
        {
            _current = null;
            // If the builder had started, every request still pending is treated as done;
            // otherwise they stay queued for the next run.
            if (builder.IsStarted)
            {
                lock (_pending)
                {
                    _finished.AddRange(_pending);
                    _pending.Clear();
                }
            }

            ReleaseFinished();
            // Remaining requests trigger the next run; otherwise listeners are told the queue is
            // idle.
            if (_pending.Count > 0)
            {
                StartNext();
                return;
            }
            _owner.OnChanged();
        }

        /// <summary>
        /// Pairs a sink with the settings it asked for; both fields are compared by reference
        /// wherever the queue matches them.
        /// </summary>
        private struct QueuedRequest
        {
            public readonly IMessageSink Consumer;
            public readonly IndexSettings Request;

            public QueuedRequest(IMessageSink consumer, IndexSettings request)
            {
                Consumer = consumer;
                Request = request;
            }
        }
    }
}
