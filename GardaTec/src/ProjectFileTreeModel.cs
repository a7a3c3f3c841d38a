/*
 * Keeps a project workspace's file tree and rebuilds it on a background scheduler when the text
 * filter, the filter selector's items, the project list, the selection or an opened document
 * changes. Each change queues a FilterJob. The job picks a start node through an optional
 * PathResolver and a PathCursor toward a path to reveal, then a recursive FilterNodeBuilder walks
 * the models and creates OuterFileTreeNode objects lazily, each with its parents. The nodes reach
 * the view through ThrottledTreeUpdater, which limits how often it publishes a snapshot and adapts
 * those limits to how long a rebuild took. A separate ExpansionCheckJob compares loaded nodes with
 * their models and queues a refilter when they differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.ProjectSystem;
using DravidorDevTools.Documents;

public class ProjectFileTreeModel : NotifyPropertyChangedImpl, ITreeDataSource<OuterFileTreeNode>, ISelectedNodeSource, IDisposable
{
    /// <summary>
    /// The workspace's section node, the model under the root OuterFileTreeNode; AddProject,
    /// RemoveProject, ResetTree and ApplyChanges change its children and then queue a refilter.
    /// </summary>
    readonly WorkspaceNode2 _section;
    public readonly ProjectWorkspace Solution;
    /// <summary>
    /// Per-solution logger; every use below is null-conditional, so a null logger only silences the
    /// messages.
    /// </summary>
    readonly ChangeListener<ModeFlags> _log;
    UiDispatcher _dispatcher;
    /// <summary>
    /// Runs FilterJob and ExpansionCheckJob instances at Normal, Interactive or Background
    /// priority; it is built on the same dispatcher the view updates go through.
    /// </summary>
    JobScheduler _scheduler;
    string _progressText;
    /// <summary>
    /// Receives every node the jobs create, decides when a snapshot is published, and carries the
    /// status text that becomes ProgressText.
    /// </summary>
    ThrottledTreeUpdater _fileTreeUpdateQueue;
    /// <summary>
    /// The single root node; filter jobs start here unless a resolver picks another node, and come
    /// back here when resolution yields null.
    /// </summary>
    OuterFileTreeNode _rootNode;
    /// <summary>
    /// Shared by all jobs; each FilterJob opens its own session on it, in create mode or not, in
    /// its constructor.
    /// </summary>
    TreeCacheStore _cacheStore;
    public readonly SourceSelector FilterConfig;
    public readonly ValueChangeNotifier selectionHolder;
    /// <summary>
    /// Running total of nodes created by finished jobs; it only ever grows, which drives the
    /// collection logic in IncrementFileTreeDisposeCount.
    /// </summary>
    int _treeDisposeCount;
    /// <summary>
    /// Set by the call that finds the total above the threshold; the collection itself runs at the
    /// start of the next call.
    /// </summary>
    bool _createdGC;
    string _textFilter;
    OuterFileTreeNode _selection;
    /// <summary>
    /// Replaced as a whole by each published snapshot, on the dispatcher thread.
    /// </summary>
    IEnumerable<ICheckableNode> _linearNodeCollection;
    /// <summary>
    /// Set from outside through SetSelectedNodes; null until then, which makes SelectedItems null
    /// too.
    /// </summary>
    OuterFileTreeNode[] _selectedNodes;

    public event EventHandler<DocumentMovedEventArgs> DocumentPathsChanged;

    /// <summary>A file or folder was renamed or moved through the tree (DocumentPathsChanged).</summary>
    public event EventHandler<DocumentRenamedEventArgs> DocumentRenamed
    {
        // Handlers added here are stored on DocumentPathsChanged, so RaiseDocumentPathsChanged is
        // what invokes them.
        add => DocumentPathsChanged += value;
        remove => DocumentPathsChanged -= value;
    }

    /// <summary>
    /// The tree of the workspace: its section node is the root, filled by filter jobs that run on
    /// the scheduler's worker and hand their result to the view through the throttled updater.
    /// </summary>
    public ProjectFileTreeModel(ProjectWorkspace solution, ValueChangeNotifier selectionHolder)
    {
        Solution = solution;
        this.selectionHolder = selectionHolder;
        // The dispatcher may be null; HasDispatcher reports that, and every hand-off to it here is
        // null-conditional, so without one no snapshot or progress text reaches the view.
        _dispatcher = solution.Dispatcher;
        _log = ErrorReporter.CreateLogger(solution, ModeFlags.None);
        _scheduler = new JobScheduler(_dispatcher);
        _cacheStore = new TreeCacheStore();
        FilterConfig = new SourceSelector();
        // A change of the filter's items (another filter selected, or its items refreshed)
        // filters the tree again.
        FilterConfig.ItemsChanged += (s, e) => BeginFilteringFiles();
        _section = new WorkspaceNode2(this);
        // TreeRebuilt is raised on the dispatcher with each snapshot, which
        // SetLinearNodeCollection stores and announces.
        _fileTreeUpdateQueue = new ThrottledTreeUpdater(_dispatcher, _log);
        _fileTreeUpdateQueue.TreeRebuilt += SetLinearNodeCollection;
        // The updater names its change ProgressText from the StatusMessage setter and from a
        // forced TryRebuild; this handler copies StatusMessage across on the dispatcher, so the
        // public ProgressText only changes on that thread.
        _fileTreeUpdateQueue.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(ProgressText))
                _dispatcher?.Async(() => ProgressText = _fileTreeUpdateQueue.StatusMessage, DispatchPriority.Normal);
        };
        // The root is expanded as its model asks by default (SearchFlags.Wrap), like the nodes the filter jobs emit.
        _rootNode = new OuterFileTreeNode(this, null, _section, FileItemState.Pending);
        // The root is registered with the updater before any job runs; every job later hangs its
        // nodes under it.
        _fileTreeUpdateQueue.Nodes.Add(_rootNode);
    }

    public SourceSelector Filters => FilterConfig;

    public ITreeNode[] CurrentSelections => SelectedItems;

    /// <summary>The dock layout changed (the tree may be shown in another place): its nodes are shown again.</summary>
    public void OnLayoutChanged() => RefreshTree();

    /// <summary>
    /// Checks the startup project once a workspace is open: when none is set, the project of the
    /// active document (the one it was opened from, else the one that claims its path) becomes it.
    /// </summary>
    public void RevalidateStartupProject(DocumentPath path, IDocumentProvider owningProject)
    {
        // An existing startup project is never replaced; nothing further is checked when one is
        // set.
        if (Solution.ProjectList.Any(p => p.IsStartup))
            return;
        // The provider wins when it is a container; otherwise the workspace is asked which project
        // claims the path, and its out value is discarded.
        var project = owningProject as IDocumentContainer ?? Solution.GetProjectForDocument(path, out _);
        // Only a result whose Navigation is a ProjectContext is activated; a null lookup falls
        // through without change.
        if (project?.Navigation is ProjectWorkspace.ProjectContext)
            Solution.ActivateProjectContext(project);
    }

    public ICheckableNode GetSelectedNode()
    {
        return SelectedNode;
    }

    public string ProgressText
    {
        get => _progressText;
        private set
        {
            // Equal values return early, so repeated null messages at the end of jobs raise no
            // change.
            if (value == _progressText)
                return;
            _progressText = value;
            OnPropertyChanged(nameof(ProgressText));
        }
    }

    /// <summary>
    /// Every refilter starts at the root with no resolver, at Normal priority, and uses the current
    /// TextFilter; a SelectedPathRequest passed in supplies the path the job's cursor follows
    /// instead of the selected node's.
    /// </summary>
    void BeginFilteringFiles(FilterRequest providedChange = null)
    {
        var job = new FilterJob(this, null, TextFilter, providedChange);

        _scheduler.AddJob(job, JobScheduler.JobPriority.Normal);
    }

    /// <summary>
    /// Is called every time we create a bunch of nodes.
    /// When the counter crosses a certain threshold, run GC.
    /// </summary>
    void IncrementFileTreeDisposeCount(int nodeCount)
    {
        const int thresholdToTriggerGC = 10 * 1000;

        // The flag set by one call triggers the collection on the following call; e.g. counts of
        // 6000 then 5000 give a total of 11000, which sets the flag, and the third call collects.
        // As the total is never lowered, each later call sets the flag again, so from then on
        // every call collects.
        if (_createdGC)
        {
            _createdGC = false;
            GC.Collect();
        }
        _treeDisposeCount += nodeCount;
        if (_treeDisposeCount > thresholdToTriggerGC)
            _createdGC = true;
    }

    public string TextFilter
    {
        get => _textFilter;
        set
        {
            // Assigning the same text again queues nothing; a real change is logged, announced and
            // triggers one refilter.
            if (_textFilter == value)
                return;
            _log?.Log(ModeFlags.Read, "Text filter='" + value + "'");
            _textFilter = value;
            OnPropertyChanged(nameof(TextFilter));
            BeginFilteringFiles();
        }
    }

    public bool HasDispatcher => _dispatcher != null;

    public OuterFileTreeNode SelectedNode
    {
        get => _selection;
        set
        {
            // Setting through the property always counts as a user selection, which is what allows
            // the refilter check in BackendSetSelectedNode.
            BackendSetSelectedNode(value, new UserSelectionArgs());
        }
    }

    class UserSelectionArgs : ISelectionContext { }

    void BackendSetSelectedNode(OuterFileTreeNode value, ISelectionContext change)
    {
        // A rename in progress on the old selection is ended with false before the selection
        // moves.
        _selection?.EndRename(false);
        // Read before the field is overwritten, because the check below needs the old node's
        // state.
        var wasDirSelected = _selection?.IsInjected ?? false;

        _selection = value;
        OnPropertyChanged(nameof(SelectedNode));

        // Leaving a node the filter kept only because the path cursor ended on it, for a
        // non-injected node, refilters so the tree can drop it; a null new selection gives null
        // rather than false and does not refilter.
        if (change is UserSelectionArgs && wasDirSelected)
        {
            if (SelectedNode?.IsInjected == false)
                BeginFilteringFiles();
        }
    }

    public IEnumerable<ICheckableNode> LinearNodeCollection { get => _linearNodeCollection; }

    private void SetLinearNodeCollection(IEnumerable<ICheckableNode> filteredNodes)
    {
        // Called through TreeRebuilt, which the updater raises on the dispatcher, so views read
        // this on that thread.
        _linearNodeCollection = filteredNodes;
        OnPropertyChanged(nameof(LinearNodeCollection));
    }

    public void Dispose()
    {
    }

    public void AddProject(ProjectWorkspace.ProjectContext project, SequenceNumber sequence = null)
    {
        // The section places the project by the given SequenceNumber; RemoveProject returns one of
        // the same type, which can be passed back here.
        _section.InsertChild(project, sequence);
        BeginFilteringFiles();
    }

    public SequenceNumber RemoveProject(ProjectWorkspace.ProjectContext project)
    {
        var result = _section.RemoveChild(project);
        // The removal result is read before the refilter is queued, and returned unchanged.
        BeginFilteringFiles();
        return result;
    }

    public void ResetTree()
    {
        // Clears the section, queues a refilter and redraws; the text filter is cleared last, and
        // when it held text its setter queues a second filter job.
        _section.ClearChildren();
        BeginFilteringFiles();
        RefreshTree();
        TextFilter = null;
    }

    public void RefreshTree()
    {
        _rootNode.RefreshDisplay();
    }

    public void OnWorkspaceLoaded(string projectDir, WorkspaceStateCache cache)
    {
        // Builders read saved expand states from this tree state through FindStateEntry and
        // ProvideChildEntry; clearing the store drops cached data gathered for the previous
        // workspace.
        _section.TreeState = cache.FileTree;
        _cacheStore.Clear();
    }

    public void OnWorkspaceRefreshed(string projectDir, WorkspaceStateCache cache)
    {
        // Only dirty cache entries are written; the tree is not rebuilt.
        _cacheStore.SaveDirty();
    }

    public void ApplyPathFilter(IDocumentContainer container, StringList path)
    {
        // Containers whose Navigation is not a ProjectContext are ignored.
        var project = container.Navigation as ProjectWorkspace.ProjectContext;
        if (project == null) return;
        // The request's path is the project's ProjectFiles segments followed by the given path;
        // the job's cursor follows it downward from the root, and the node where it ends is kept,
        // marked and refreshed.
        BeginFilteringFiles(new FilterRequest.SelectedPathRequest(project.ProjectFiles.Concat(path)));
    }

    public void OnDocumentOpened(DocumentPath path, IDocumentProvider provider)
    {
        var project = (provider as IDocumentContainer)?.Navigation as ProjectWorkspace.ProjectContext;

        // Falls back to a lookup by path when the provider is not a container with a
        // ProjectContext.
        if (project == null)
            project = Solution.GetProjectForDocument(path, out _)?.Navigation as ProjectWorkspace.ProjectContext;

        if (project == null) return;
        var relativePath = project.Items.GetDocumentStatus(path);
        // A document the project does not list yields an empty relative path and queues nothing.
        if (!relativePath.HasItems) return;
        BeginFilteringFiles(new FilterRequest.SelectedPathRequest(project.ProjectFiles.Concat(relativePath)));
    }

    public void SetNodeExpanded(OuterFileTreeNode node, bool expand)
    {
        // Starts at the given node through NodeResolver at Interactive priority; the
        // RecursiveRequest makes the job only expand or collapse that node, and its null name
        // filter plus that request type open the cache session without create.
        _scheduler.AddJob(new FilterJob(this, new PathResolver.NodeResolver(node), null, new FilterRequest.RecursiveRequest(expand)), JobScheduler.JobPriority.Interactive);
    }

    public void SelectPath(StringList path, StringList selection = default)
    {
        // PathSegmentResolver walks down from the root by segment names, and the PathRequest's
        // selection, when it has items, becomes the cursor path; e.g. path ["A"] and selection
        // ["A","b.cs"] start at node A with the cursor past "A", so child b.cs puts it at the end.
        _scheduler.AddJob(new FilterJob(this, new PathResolver.PathSegmentResolver(path), null, new FilterRequest.PathRequest(selection)), JobScheduler.JobPriority.Normal);
    }

    internal void RaiseDocumentPathsChanged(DocumentPath oldPath, DocumentPath newPath)
         => DocumentPathsChanged?.Invoke(this, new DocumentMovedEventArgs(oldPath, newPath));

    public void CheckExpandedMatches()
    {
        // Only queued while no text filter is set, and at Background priority.
        if (string.IsNullOrEmpty(TextFilter))
            _scheduler.AddJob(new ExpansionCheckJob(this), JobScheduler.JobPriority.Background);
    }

    public void SetSelectedNodes(object[] nodes)
    {
        // Entries that are not OuterFileTreeNode are dropped; a null array leaves the selection
        // null.
        _selectedNodes = nodes?.OfType<OuterFileTreeNode>().ToArray();
    }

    internal void ApplyChanges(MainWorkspace workspace, RecordingSession2.SessionFile[] files)
    {
        // The recorded sessions are handed to the section before the refilter so the new job sees
        // them.
        _section.SetRecordedSessions(workspace, files);
        BeginFilteringFiles();
    }

    /// <summary>
    /// Maps each selected node to its model; null when no selection was ever set.
    /// </summary>
    public ITreeNode[] SelectedItems => _selectedNodes?.ArraySelect(n => n.Model);

    public class ValueChangeNotifier : IValueNotifier
    {
        FocusState _current;
        public FocusState Current
        {
            get => _current;
            set
            {
                // Changed fires only on a real change, with the new value.
                if (value == _current) return;
                _current = value;
                Changed?.Invoke(value);
            }
        }
        public event Action<FocusState> Changed;

        /// <summary>Where the files window was docked to, as a focus state (Current).</summary>
        public FocusState DockingAction
        {
            get => Current;
            set => Current = value;
        }
    }

    #region Filtering

    /// <summary>
    /// Extends the base tree control: base.RunThrottled does the actual update, and this class
    /// gates it with counters whose limits it retunes after each rebuild, then posts a snapshot of
    /// the tree to the dispatcher.
    /// </summary>
    class ThrottledTreeUpdater : TreeControl<OuterFileTreeNode>
    {
        UiDispatcher _dispatcher;
        readonly ChangeListener<ModeFlags> _log;
        /// <summary>
        /// Dispatch count recorded at the last published rebuild; TryRebuild compares against it to
        /// skip when nothing new arrived.
        /// </summary>
        int _generalUpdateNumber;
        Thread _lastUpdatingThread;
        string _progressText;
        /// <summary>
        /// 300 is both the floor of the adaptive threshold and the limit used for status text
        /// announcements.
        /// </summary>
        const int maxProgressTextUpdateFrequency = 300;
        /// <summary>
        /// 10 is the starting and the highest value of the minimum modifications between
        /// dispatches.
        /// </summary>
        const int throttlingThreshold = 10;

        ActionThrottle.Counter _generalUpdateThrottle = new ActionThrottle.Counter();
        ActionThrottle.Counter _progressTextUpdateThrottle = new ActionThrottle.Counter();

        /// <summary>
        /// Starting limits; PerformActualUpdate recomputes both after every rebuild.
        /// </summary>
        int _modificationThresholdToDispatchTreeUpdate = maxProgressTextUpdateFrequency;
        int _minModificationsBetweenDispatches = throttlingThreshold;

        public ThrottledTreeUpdater(UiDispatcher dispatcher, ChangeListener<ModeFlags> log)
        {
            _dispatcher = dispatcher;
            _log = log;
        }

        public Thread WorkerThread
        {
            get => _lastUpdatingThread;
            // Each FilterJob sets this to the thread it runs on before it builds.
            internal set => _lastUpdatingThread = value;
        }

        public string StatusMessage
        {
            get => _progressText;
            set
            {
                _progressText = value;
                // The text is stored every time, but the change is only announced when the counter
                // allows; a forced TryRebuild announces the latest value regardless, so the null
                // set at the end of a job still reaches the view.
                if (_progressTextUpdateThrottle.TryPerformAction(maxProgressTextUpdateFrequency, 2, out _))
                    OnPropertyChanged("ProgressText");
            }
        }

        protected override void RunThrottled()
        {
            // The base update only runs when the counter allows under the current limits;
            // otherwise the change waits for a later call here or in TryRebuild.
            if (!_generalUpdateThrottle.TryPerformAction(_modificationThresholdToDispatchTreeUpdate, _minModificationsBetweenDispatches, out _))
                return;
            PerformActualUpdate();
        }

        public event Action<IEnumerable<ICheckableNode>> TreeRebuilt;
        public event Action<OuterFileTreeNode> NodeRefreshed;

        void PerformActualUpdate()
        {
            // Recorded before rebuilding so TryRebuild can later tell whether further changes came
            // in.
            _generalUpdateNumber = _generalUpdateThrottle.GetDispatchCount();

            var started = DateTime.Now;

            base.RunThrottled();

            var elapsed = DateTime.Now - started;
            // The threshold is ten times the rebuild time, but never under 300; e.g. a 50 ms
            // rebuild gives 500, a 20 ms one gives 300.
            _modificationThresholdToDispatchTreeUpdate = Math.Max(maxProgressTextUpdateFrequency, (int)(elapsed.TotalMilliseconds * 10));

            // Under 10 ms the minimum stays 10; otherwise it is the threshold divided by ten times
            // the time, clamped to 1..10 and truncated, e.g. 10 ms gives 300/100 = 3, 12 ms gives
            // 2.5 truncated to 2, and 30 ms or more gives 1.
            if (elapsed.TotalMilliseconds < 10.0)
                _minModificationsBetweenDispatches = throttlingThreshold;
            else
            {
                double newMinModificationsBetweenDispatches = _modificationThresholdToDispatchTreeUpdate / (elapsed.TotalMilliseconds * 10);
                if (newMinModificationsBetweenDispatches > 10)
                    newMinModificationsBetweenDispatches = 10;
                if (newMinModificationsBetweenDispatches < 1)
                    newMinModificationsBetweenDispatches = 1;
                _minModificationsBetweenDispatches = (int)newMinModificationsBetweenDispatches;
            }

            // Copied to an array on the worker before posting, so later changes on the worker do
            // not alter what the view receives.
            var curTreeNodes = GetCurrentTree();
            _log?.Log(ModeFlags.Read, $"Rebuilt file tree: {elapsed.TotalMilliseconds:f0} msec, {curTreeNodes.Count()} nodes. Throttling to {_minModificationsBetweenDispatches} updates every {_modificationThresholdToDispatchTreeUpdate} msec");

            _dispatcher?.Async(() => TreeRebuilt?.Invoke(curTreeNodes), DispatchPriority.Normal);
        }

        public void RefreshNode(OuterFileTreeNode node)
        {
            // Posted to the dispatcher so handlers run on its thread; nothing happens without a
            // dispatcher.
            _dispatcher?.Async(() => NodeRefreshed?.Invoke(node), DispatchPriority.Normal);
        }

        public void TryRebuild(bool force = false)
        {
            // A forced call announces the status text even when the check below then finds nothing
            // to rebuild.
            if (force)
                OnPropertyChanged("ProgressText");

            // No dispatch since the last publish means nothing changed, so even a forced call
            // returns here.
            if (_generalUpdateThrottle.GetDispatchCount() == _generalUpdateNumber)
                return;

            // Forced calls skip the throttle; the others must pass the same adaptive limits as
            // RunThrottled.
            if (!force && !_generalUpdateThrottle.TryPerformAction(_modificationThresholdToDispatchTreeUpdate, _minModificationsBetweenDispatches, out _))
                return;

            PerformActualUpdate();
        }

        public void SetNodeLoading(OuterFileTreeNode node, bool isLoading)
        {
            // The loading mark is the node's IsOnEvaluationPath flag.
            node.IsOnEvaluationPath = isLoading;
        }

        public void ClearBusy()
        {
            SetBusy(false);
        }

        /// <summary>The nodes as the last layout of the tree lists them.</summary>
        IEnumerable<ICheckableNode> GetCurrentTree() => LinearNodeCollection.OfType<ICheckableNode>().ToArray();
    }

    /// <summary>
    /// Tells a FilterJob what to do beyond a plain rebuild: a RecursiveRequest expands or collapses
    /// one node, and the two path requests supply the path its cursor follows.
    /// </summary>
    abstract class FilterRequest
    {
        public class RecursiveRequest : FilterRequest
        {
            /// <summary>
            /// True expands the node, false collapses it.
            /// </summary>
            public bool Recursive;

            public RecursiveRequest(bool recursive)
            {
                Recursive = recursive;
            }
        }

        /// <summary>
        /// Sent from ApplyPathFilter and OnDocumentOpened; unlike PathRequest it leaves the cache
        /// session in create mode when a name filter is set.
        /// </summary>
        public class SelectedPathRequest : FilterRequest, IPathRequest
        {
            readonly StringList _path;

            public StringList Path => _path;

            public SelectedPathRequest(StringList path)
            {
                _path = path;
            }
        }

        /// <summary>
        /// Sent from SelectPath; its type alone opens the job's cache session without create.
        /// </summary>
        public class PathRequest : FilterRequest, IPathRequest
        {
            readonly StringList _path;

            public StringList Path => _path;

            public PathRequest(StringList path = default)
            {
                _path = path;
            }
        }

        /// <summary>
        /// GetInitialCursor uses this Path only when it has items; otherwise the selected node's
        /// path applies.
        /// </summary>
        public interface IPathRequest
        {
            StringList Path { get; }
        }
    }

    /// <summary>
    /// Picks the node a job starts at and moves the cursor to it; both arrive by reference as the
    /// root and the initial cursor.
    /// </summary>
    abstract class PathResolver
    {
        public abstract void Resolve(ref OuterFileTreeNode node, ref PathCursor cursor);

        public class NodeResolver : PathResolver
        {
            public readonly OuterFileTreeNode Node;

            public NodeResolver(OuterFileTreeNode node)
            {
                Node = node;
            }

            public override void Resolve(ref OuterFileTreeNode node, ref PathCursor cursor)
            {
                // The incoming node is ignored; the job always starts at the stored node.
                node = Node;
                // Skipping an invalid cursor only saves work, since Advance keeps an invalid
                // cursor invalid.
                if (cursor.IsValid)
                {
                    // Advances by each ancestor's label in reverse order, dropping the first after
                    // reversal, so the cursor ends where the builders would have it had they
                    // descended from the root themselves.
                    foreach (var parent in node.Ancestors().Reverse().Skip(1))
                        cursor = cursor.Advance(parent.Model.Label);
                }
            }
        }

        public class PathSegmentResolver : PathResolver
        {
            public readonly StringList Path;

            public PathSegmentResolver(StringList path)
            {
                Path = path;
            }

            public override void Resolve(ref OuterFileTreeNode node, ref PathCursor cursor)
            {
                // Each segment picks the first child with that Name, and the cursor is advanced by
                // the same segment whether or not one was found.
                foreach (var segmentName in Path.GetItems())
                {
                    node = node.GetChildren()?.FirstOrDefault(n => n.Name == segmentName);
                    cursor = cursor.Advance(segmentName);
                    // On a missing segment the node becomes null, and Run then restarts from the
                    // root with a fresh cursor, discarding the partial walk.
                    if (node == null)
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Position within a list of path segments: NumRelevantPrefixes counts how many have been
    /// matched so far, and -1 marks a step off the path. A default cursor has null Prefixes and is
    /// invalid.
    /// </summary>
    struct PathCursor
    {
        readonly string[] Prefixes;
        readonly int NumRelevantPrefixes;

        public PathCursor(StringList path) : this(path.GetItems(), 0) { }
        private PathCursor(string[] prefixes, int num)
        {
            Prefixes = prefixes;
            NumRelevantPrefixes = num;
        }

        public bool AtEnd
        {
            // With null Prefixes the comparison is against null and yields false, so a default
            // cursor is never at the end.
            get => NumRelevantPrefixes == Prefixes?.Length;
        }

        public bool IsValid
        {
            get => Prefixes != null && NumRelevantPrefixes >= 0;
        }

        public bool IsPartial
        {
            // True for nodes strictly on the way to the target; builders then populate them even
            // when collapsed.
            get => IsValid && !AtEnd;
        }

        public PathCursor Advance(string relativeName)
        {
            // Any step off the path, or past its end, gives -1 for good; e.g. on ["src","a.cs"],
            // "src" moves 0 to 1, "a.cs" moves to 2 (AtEnd), while "lib" at 0 gives -1.
            if (Prefixes is null || NumRelevantPrefixes < 0 || NumRelevantPrefixes >= Prefixes.Length || Prefixes[NumRelevantPrefixes] != relativeName)
                return new PathCursor(Prefixes, -1);

            return new PathCursor(Prefixes, NumRelevantPrefixes + 1);
        }
    }

    class ExpansionCheckJob : BackgroundJob, IDisposable
    {
        ProjectFileTreeModel _owner;
        bool _needsRefilter;

        public ExpansionCheckJob(ProjectFileTreeModel owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// True only after Run found a mismatch; CompleteFromGUIThread then queues an ordinary
        /// refilter.
        /// </summary>
        public bool NeedsGUIThreadCompletion => _needsRefilter;

        public void CompleteFromGUIThread() => _owner.BeginFilteringFiles();

        void CheckNode(JobRunContext context, OuterFileTreeNode node)
        {
            // Only nodes whose children were populated (IsMarked, set by PopulateChildren) are
            // compared, so unloaded subtrees are skipped.
            if (!node.IsMarked)
                return;

            // For models flagged Recursive, the model's current child labels must equal the loaded
            // children's labels in the same order; a null child list counts as empty.
            if (node.Model.Flags.HasFlag(SearchFlags.Recursive))
            {
                var expectedNames = (node.Model.GetChildren(null) ?? Array.Empty<ITreeNode>()).Select(c => c.Label);
                var actualNames = node.GetChildren().Select(c => c.Model.Label);
                if (!expectedNames.SequenceEqual(actualNames))
                {
                    // The first mismatch is enough; the walk stops without looking further.
                    _needsRefilter = true;
                    return;
                }
            }

            foreach (OuterFileTreeNode child in node.GetChildren())
            {
                // Cancellation or an earlier mismatch ends the loop before the next child.
                if (((CancelFlag)context).WasCancelled() || _needsRefilter)
                    return;
                CheckNode(context, child);
            }
        }

        public void Run(JobRunContext context)
        {
            CheckNode(context, _owner._rootNode);
        }

        public void Dispose()
        {
        }
    }

    class FilterJob : BackgroundJob, IDisposable
    {
        /// <summary>
        /// Distinct per job; it only appears in log messages.
        /// </summary>
        readonly int FilterJobID;
        readonly string NameFilter;
        readonly FilterPathElement[] _pathElements;
        readonly StringList _selectedPath;
        readonly FilterRequest ProvidedChange;
        readonly bool _haveFilter;
        readonly ProjectFileTreeModel This;
        readonly PathResolver _resolver;
        /// <summary>
        /// Counts Build calls, for the log; _createdNodeCount counts new nodes and feeds
        /// IncrementFileTreeDisposeCount.
        /// </summary>
        int _nodeCount;
        int _createdNodeCount;
        DateTime _startTime;
        readonly TreeCacheStore.CacheSession _cacheSession;
        /// <summary>
        /// Set when the cache session is in create mode and a project's store is empty; Run then
        /// does one second build pass, during which _isRechecking changes the status text to
        /// Rechecking.
        /// </summary>
        bool _needsRecheck;
        bool _isRechecking;

        internal bool HasFilter => _haveFilter;

        public FilterJob(ProjectFileTreeModel self, PathResolver resolver, string nameFilter, FilterRequest providedChange = null)
        {
            _startTime = DateTime.Now;
            This = self;
            // Interlocked increment of the solution's shared revision gives each job its own ID
            // even when jobs are created on different threads.
            FilterJobID = Interlocked.Increment(ref self.Solution.revision);
            This._log?.Log(ModeFlags.Read, $"Creating filtering job #{FilterJobID}");
            NameFilter = nameFilter;
            // New wrappers each job, so their Matched and Excluded flags start false on every run.
            _pathElements = self.FilterConfig.Items?.ArraySelect(x => new FilterPathElement(x));

            var src = self.SelectedNode;
            // The selected node's ancestor labels in reverse, minus the first after reversal, form
            // the default path the cursor follows.
            string[] srcElementNameStack = src?.Ancestors().Reverse().Skip(1).ArraySelect(n => n.Model.Label);
            _selectedPath = new StringList(srcElementNameStack);
            ProvidedChange = providedChange;
            // True only when the selector has at least one item.
            _haveFilter = !(_pathElements is null || _pathElements.IsNullOrEmpty());
            _resolver = resolver;

            // No name filter, or an expand or path request, opens the session without create; only
            // a name-filtered rebuild (including SelectedPathRequest) opens it with create.
            if (string.IsNullOrEmpty(nameFilter) || ProvidedChange is FilterRequest.RecursiveRequest || ProvidedChange is FilterRequest.PathRequest)
            {
                _cacheSession = self._cacheStore?.CreateSession(Toggle.Off);
                return;
            }
            _cacheSession = self._cacheStore?.CreateSession(Toggle.On);
        }

        public bool NeedsGUIThreadCompletion => false;

        public void CompleteFromGUIThread()
        {
        }

        bool MatchesNameFilter(string name)
        {
            // An empty filter accepts everything; otherwise it is a case-insensitive substring
            // test, e.g. filter "cs" matches "Main.CS".
            if (string.IsNullOrEmpty(NameFilter))
                return true;
            if (name == null)
                return false;
            return name.IndexOf(NameFilter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public void Run(JobRunContext context)
        {
            var node = This._rootNode;
            var cursor = GetInitialCursor();

            // When cancellation is already requested the resolver is skipped and the job proceeds
            // from the root.
            if (!context.IsCancellationRequested())
                _resolver?.Resolve(ref node, ref cursor);

            // A resolver that found no node sends the job back to the root with a recomputed
            // initial cursor.
            if (node == null)
            {
                node = This._rootNode;
                cursor = GetInitialCursor();
                if (node == null)
                    return;
            }

            // The icon cache is cleared only for a start node other than the root.
            if (node != This._rootNode)
                node.ClearIconCache();

            This._fileTreeUpdateQueue.WorkerThread = Thread.CurrentThread;
            This._fileTreeUpdateQueue.SetNodeLoading(node, true);

            try
            {
                var job = new FilterNodeBuilder(node, this, cursor);

                // An expand request only expands or collapses the resolved node; every other job
                // clears its children and rebuilds them from scratch.
                if (ProvidedChange is FilterRequest.RecursiveRequest rc)
                    job.ExpandNode(context, rc.Recursive);
                else
                {
                    ((ICollection<OuterFileTreeNode>)node.GetChildren()).Clear();
                    job.Build(context);

                    // Runs only when some project store was found empty, a session exists and the
                    // job was not cancelled; create is then enabled and the children are built a
                    // second time.
                    if (_needsRecheck && _cacheSession != null && !((CancelFlag)context).WasCancelled())
                    {
                        _cacheSession.EnableCreate();
                        _isRechecking = true;
                        using (This._fileTreeUpdateQueue.DeferUpdates(false))
                        {
                            // Cleared before the second pass and never checked again, so a job
                            // does at most one recheck.
                            _needsRecheck = false;
                            ((ICollection<OuterFileTreeNode>)node.GetChildren()).Clear();
                            job.Build(context);
                            if (!((CancelFlag)context).WasCancelled())
                                _cacheSession.InvalidateAll();
                        }
                    }
                }

                This._log?.Log(ModeFlags.Read, $"Filter job #{FilterJobID}: processed {_nodeCount} nodes in {(DateTime.Now - _startTime).TotalMilliseconds:f0} msec. Total cache size: {_cacheSession?.TotalSize}");
            }
            finally
            {
                // The finally block also runs on cancellation or an exception, so the loading
                // mark, the status text, the forced publish of what was built and the created-node
                // count are always handled.
                This._fileTreeUpdateQueue.SetNodeLoading(node, false);
                This._fileTreeUpdateQueue.StatusMessage = null;
                This._fileTreeUpdateQueue.TryRebuild(true);
                This.IncrementFileTreeDisposeCount(_createdNodeCount);
            }
        }

        PathCursor GetInitialCursor()
        {
            // A path request with items takes precedence over the selected node's path.
            if (ProvidedChange is FilterRequest.IPathRequest request && request.Path.HasItems)
                return new PathCursor(request.Path);

            return new PathCursor(_selectedPath);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Wraps one selector item for one job; Excluded is set when a project's matcher claims it
        /// and Matched when a builder finds its node.
        /// </summary>
        class FilterPathElement : VirtualPathElement
        {
            public readonly DocumentPath Document;
            public readonly IDocumentProvider Project;
            public readonly HighlightSource Entry;
            bool _matched;
            bool _excluded;

            public FilterPathElement(DocumentEntry2 entry) : base(null)
            {
                Document = entry.Path;
                Project = entry.Kind;
                Entry = entry.Source;
            }

            public bool Matched
            {
                get => _matched;
                internal set => _matched = value;
            }

            public bool Excluded
            {
                get => _excluded;
                internal set => _excluded = value;
            }
        }

        class FilterNodeBuilder : IProjectTree
        {
            /// <summary>
            /// Null only for the builder of the start node; child builders get their parent and
            /// descend from it.
            /// </summary>
            protected readonly FilterNodeBuilder parent;
            private readonly ITreeNode _path;
            private readonly FilterJob _job;
            private readonly bool _expandWholeDir;
            /// <summary>
            /// Preset for the start node; for others it stays null until EmitNode creates the node.
            /// </summary>
            private OuterFileTreeNode _generatedNode;
            private readonly bool FirstLevel;
            private FileTreeStateEntry _cachedEntry;
            private ProjectWorkspace.ProjectContext _project;
            private readonly IBinaryStore _store;
            private VirtualPathMatcher _matcher;
            private PathCursor _cursor;

            public IBinaryStore Root => _store;

            /// <summary>
            /// True only when a matcher exists but has no element at this position; with no filter
            /// items there is no matcher and nothing is missing.
            /// </summary>
            public bool IsMissing => _matcher?.IsEmpty ?? false;

            public FilterNodeBuilder(OuterFileTreeNode node, FilterJob job, PathCursor cursor)
            {
                _generatedNode = node;
                // The start node is always emitted, even when nothing below it matches.
                FirstLevel = true;
                _job = job;
                _cachedEntry = node.FindStateEntry(false);
                _path = node.Model;
                _project = null;
                _cursor = cursor;

                if (_job.HasFilter)
                    _matcher = new VirtualPathMatcher(node.Project, _job);
            }

            public FilterNodeBuilder(FilterNodeBuilder parent, ITreeNode path, FilterJob job, bool expandWholeDir = false)
            {
                this.parent = parent;
                _path = path;
                _job = job;
                // The whole-directory mode is inherited from the parent, and the argument can only
                // switch it on.
                _expandWholeDir = parent._expandWholeDir;
                // Looks up the saved state under this label without creating an entry.
                _cachedEntry = parent != null ? parent._cachedEntry?.ProvideChildEntry(_path.Label, false) : null;
                // The cursor advances by this node's label; once it leaves the path it stays
                // invalid for the whole subtree.
                _cursor = parent._cursor.Advance(path.Label);

                if (path is ProjectTreeNode projectNode)
                {
                    _project = projectNode.Project;
                    // Each project node takes its store from the job's cache session; an empty
                    // store under a create-mode session asks the job for a recheck pass.
                    _store = job._cacheSession?.GetStore(projectNode.Project.StateDirectory);
                    if (job._cacheSession?.Mode == Toggle.On)
                        job._needsRecheck |= Root?.IsEmpty ?? false;
                }
                else
                {
                    _project = parent._project;
                    _store = parent.Root;
                }

                if (expandWholeDir)
                    _expandWholeDir = true;

                if (_job.HasFilter)
                {
                    var project = (path as ProjectTreeNode)?.Project;
                    if (project != null)
                    {
                        // A project node gets a fresh matcher built from the filter items that
                        // belong to that project; other nodes narrow their parent's matcher by
                        // label.
                        _matcher = new VirtualPathMatcher(project, _job);
                        return;
                    }
                    _matcher = parent._matcher?.ChildMatcher(path);
                }
            }

            public void ExpandNode(JobRunContext context, bool expand)
            {
                var node = EmitNode(FileItemState.None);
                node.SetExpandedFromCode(expand);
                // A node not yet Marked never had its children loaded, so expanding builds them;
                // an already loaded node only changes its expansion.
                if (expand && !node.IsMarked)
                    Build(context);
            }

            public bool Build(JobRunContext context)
            {
                if (((CancelFlag)context).WasCancelled())
                    return false;

                // Filtering applies when there is a name filter or any selector item.
                bool filtering = !string.IsNullOrEmpty(_job.NameFilter) || _job._haveFilter;
                _job._nodeCount++;

                // Subtrees built in whole-directory mode, such as the out-of-project items, skip
                // filtering and take the plain branch below.
                if (filtering && !_expandWholeDir)
                {
                    bool isRelevant = _job.MatchesNameFilter(_path.Label);
                    bool haveRelevantChildren = false;
                    var state = FileItemState.Active | FileItemState.Failed;
                    bool injectIfEmpty = false;

                    // The node where the cursor ends is always kept and marked Warned; if the name
                    // did not match, it is injected when it turns out to have no relevant
                    // children.
                    if (_cursor.AtEnd)
                    {
                        injectIfEmpty = !isRelevant;
                        isRelevant = true;
                        state |= FileItemState.Warned;
                    }

                    HighlightSource highlight = null;
                    if (_job._haveFilter)
                    {
                        // A null matcher also counts as no match; off the path that hides the
                        // node, at the path's end it only makes injection possible.
                        if (_matcher?.TryMatchPath(_path.Path, out highlight, true) != true)
                        {
                            if (_cursor.AtEnd)
                                injectIfEmpty = true;
                            else
                                isRelevant = false;
                        }
                    }

                    OuterFileTreeNode node = null;
                    // Non-matching nodes are not emitted here, but a matching descendant creates
                    // them later through EmitNode's parent chain.
                    if (isRelevant || FirstLevel)
                    {
                        node = EmitNode(state);
                        if (highlight != null)
                            node?.SetHighlightSource(highlight);
                    }

                    // A non-matching node always searches its children, since a descendant may
                    // match; a matching node loads children only when it is expanded.
                    if (!isRelevant || node != null && node.GetIsExpanded())
                        haveRelevantChildren = PopulateChildren(context);

                    // Runs after the children because their builds set the Matched and Excluded
                    // flags that decide which items are left over.
                    if (_job._haveFilter)
                    {
                        FilterPathElement[] unmatched = null;
                        // At the workspace root the leftovers are items no project claimed; at a
                        // project, items of that project whose node was not found.
                        if (_path is WorkspaceNode2)
                            unmatched = _job._pathElements?.Where(e => !e.Excluded).ToArray();
                        else if (_path is ProjectTreeNode && _matcher != null)
                            unmatched = _matcher.GetMatchedPaths();

                        if (!unmatched.IsNullOrEmpty())
                        {
                            string label = _path is WorkspaceNode2 ? "[out-of-project items]" : null;
                            var otherItems = new OtherItemsNode(unmatched.ArraySelect(e => e.Document), label);
                            // Leftovers are built under an OtherItemsNode in whole-directory mode,
                            // so they appear unfiltered.
                            var childBuilder = new FilterNodeBuilder(this, otherItems, _job, true);
                            childBuilder.Build(context);
                        }
                    }

                    if (injectIfEmpty && !haveRelevantChildren && node != null)
                        node.IsInjected = true;

                    // Non-short-circuit or; both values are already computed.
                    return isRelevant | haveRelevantChildren;
                }

                var nodeState = FileItemState.Active;
                if (_cursor.AtEnd)
                    nodeState |= FileItemState.Warned;

                var emittedNode = EmitNode(nodeState);
                bool populate = emittedNode.GetIsExpanded();
                // Nodes on the way to the target are populated even when collapsed, so the target
                // can be reached.
                if (_cursor.IsPartial)
                    populate = true;

                if (populate)
                {
                    PopulateChildren(context);
                    bool noChildren = ((ICollection<OuterFileTreeNode>)emittedNode.GetChildren()).Count == 0;
                    // The suppressed-children flag follows whether populating left no children;
                    // the busy state is cleared only when the flag changes.
                    if (emittedNode.IsChildrenSuppressed != noChildren)
                    {
                        emittedNode.IsChildrenSuppressed = noChildren;
                        _job.This._fileTreeUpdateQueue.ClearBusy();
                    }
                }
                return true;
            }

            private bool PopulateChildren(JobRunContext context)
            {
                bool haveRelevantChildren = false;
                // Status text names the path being loaded, or rechecked during the second pass.
                _job.This._fileTreeUpdateQueue.StatusMessage = (_job._isRechecking ? "Rechecking" : "Loading") + " " + _path.Path.FullPath + "...";

                ITreeNode[] children = null;
                try
                {
                    // A null child list counts as empty.
                    children = _path.GetChildren(this) ?? Array.Empty<ITreeNode>();
                }
                catch (Exception ex)
                {
                    // A failing model shows as a node carrying the error, and counts as relevant
                    // so it stays visible under a filter.
                    EmitNode(FileItemState.Active).SetError(ex);
                    return true;
                }

                foreach (var child in children)
                {
                    if (((CancelFlag)context).WasCancelled())
                        return false;
                    context.CheckPoint();

                    var layer = new FilterNodeBuilder(this, child, _job, false);
                    // Children are built even without a matcher entry when in whole-directory mode
                    // or while on the way to the target.
                    bool forceBuild = _expandWholeDir || _cursor.IsPartial;
                    if (!layer.IsMissing || forceBuild)
                        haveRelevantChildren |= layer.Build(context);
                }

                // Each populated level may publish a snapshot, subject to the throttle, so the
                // view sees progress.
                _job.This._fileTreeUpdateQueue.TryRebuild(false);
                if (_generatedNode != null)
                {
                    // Marked tells ExpandNode and ExpansionCheckJob that this node's children were
                    // loaded.
                    _generatedNode.IsMarked = true;
                    _job.This._fileTreeUpdateQueue.SetNodeLoading(_generatedNode, false);
                }
                return haveRelevantChildren;
            }

            private OuterFileTreeNode EmitNode(FileItemState state)
            {
                if (_generatedNode == null)
                {
                    // Parents are created with Warned removed and Muted added, and Pending added
                    // when the child is Active; e.g. Active|Failed|Warned gives a parent
                    // Active|Failed|Muted|Pending, so ancestors of a match open up.
                    var parentState = (state & ~FileItemState.Warned) | FileItemState.Muted;
                    if (state.HasFlag(FileItemState.Active))
                        parentState |= FileItemState.Pending;

                    // The parent chain is emitted first; a null result means no ancestor node
                    // could be created, and nothing is added.
                    var parentNode = parent?.EmitNode(parentState);
                    if (parentNode == null)
                        return null;

                    // The model's Wrap flag gives the default expansion, which a saved state can
                    // override.
                    bool isExpanded = _path.Flags.HasFlag(SearchFlags.Wrap);
                    bool? savedExpandState = _cachedEntry?.IsExpanded;
                    if (savedExpandState.HasValue)
                        SolveExplicitNodeState(state, ref isExpanded, savedExpandState.Value);

                    if (isExpanded)
                        state |= FileItemState.Pending;

                    var node = new OuterFileTreeNode(_job.This, parentNode, _path, state);
                    _job._createdNodeCount++;

                    // Muted nodes, created as parents of a deeper node, start marked as loading;
                    // their own builder's PopulateChildren clears the mark when it finishes its
                    // loop.
                    if (state.HasFlag(FileItemState.Muted))
                        _job.This._fileTreeUpdateQueue.SetNodeLoading(node, true);

                    ((ICollection<OuterFileTreeNode>)parentNode.GetChildren()).Add(node);
                    _generatedNode = node;
                }
                else if (state.HasFlag(FileItemState.Pending))
                    _generatedNode.SetIsExpandedFromGUIThread(true, ExpandSource.Default);

                if (state.HasFlag(FileItemState.Warned))
                    _job.This._fileTreeUpdateQueue.RefreshNode(_generatedNode);

                return _generatedNode;
            }

            private void SolveExplicitNodeState(FileItemState state, ref bool isExpanded, bool explicitExpandState)
            {
                // While filtering (Failed set), a saved collapse is ignored and the default kept;
                // otherwise, and for a saved expand, the saved state wins. E.g. a Wrap model saved
                // collapsed stays expanded under a filter but collapses without one.
                if (state.HasFlag(FileItemState.Failed) && !explicitExpandState)
                    return;

                if (explicitExpandState)
                    isExpanded = true;
                else
                    isExpanded = false;
            }

            class VirtualPathMatcher
            {
                /// <summary>
                /// A VirtualFolder at a folder position, a FilterPathElement at a file position, or
                /// null when the position has no filter item.
                /// </summary>
                IVirtualPathElement _element;

                public VirtualPathMatcher(IVirtualPathElement element)
                {
                    _element = element;
                }

                public bool IsEmpty => _element == null;

                public VirtualPathMatcher(ProjectWorkspace.ProjectContext project, FilterJob job)
                {
                    if (project != null)
                    {
                        var root = new VirtualFolder(null);
                        _element = root;
                        foreach (var element in job._pathElements ?? Array.Empty<FilterPathElement>())
                        {
                            // Only items whose Kind is this very project's Items object, compared
                            // by reference, are considered.
                            if (ReferenceEquals(element.Project, project.Items))
                            {
                                var relativePath = project.Items.GetDocumentStatus(element.Document);
                                if (relativePath.HasItems)
                                {
                                    // Marked as claimed by a project, so the workspace root does
                                    // not list it among the out-of-project items.
                                    element.Excluded = true;
                                    // Placed in the virtual tree under its relative path segments
                                    // so ChildMatcher can follow it label by label.
                                    root.RegisterElementRecursively(relativePath.GetItems(), element, default(VirtualFolder.ElementReplacementPolicy));
                                }
                            }
                        }
                    }
                }

                public VirtualPathMatcher ChildMatcher(ITreeNode node)
                {
                    IVirtualPathElement child = null;
                    // A null label, or no element under it, gives an empty matcher, which makes
                    // the child builder IsMissing.
                    if (node.Label != null)
                        child = (_element as VirtualFolder)?.TryGetElement(node.Label);
                    return new VirtualPathMatcher(child);
                }

                public FilterPathElement[] GetMatchedPaths()
                {
                    var folder = _element as VirtualFolder;
                    // Returns the items anywhere below this folder that no TryMatchPath call has
                    // marked Matched.
                    var result = folder?.AllChildrenRecursively.OfType<FilterPathElement>().Where(e => !e.Matched).ToArray();
                    return result ?? Array.Empty<FilterPathElement>();
                }

                public bool TryMatchPath(DocumentPath path, out HighlightSource source, bool markMatched = true)
                {
                    source = null;
                    // Matches only when this position holds a filter item whose document equals
                    // the node's path.
                    if (_element is FilterPathElement element && element.Document == path)
                    {
                        if (markMatched)
                            element.Matched = true;
                        source = element.Entry;
                        return true;
                    }
                    return false;
                }
            }
        }
    }

    #endregion
}
