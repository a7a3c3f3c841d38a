/*
 * Lists tracepoints in a filtered tree grid, lets the user edit, reorder and hide them, and steps
 * through the trace events they produced. The outer control is a thin view: each UI handler
 * forwards to its ModelImpl and either reports failures through ErrorReporter2 or, for layout, key
 * and header events, swallows them. ModelImpl owns a TracepointTree whose roots carry an
 * events-only filter, listens to the workspace's tracepoint source, the trace session, its
 * navigator and two preference stores, and rebuilds the nodes when any of them change, deferring
 * the rebuild while the control is hidden. A timer, the selection handler and the source handler
 * all drain the same presented-node tracker, which the grid's layout passes feed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.ObjectSystem.Keyboard;
using Dravidor.Core.Tools;
using Dravidor.GUI;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Dialogs;
using DravidorDevTools.Debugging;
using DravidorDevTools.Debugging.Tracing;
using DravidorDevTools.FileFormats.TraceFiles;
using DravidorDevTools.Tools;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
    public partial class TracepointListToolControl : UserControl
    {
        /// <summary>
        /// Model is assigned before InitializeComponent, so any part of the loaded markup that
        /// reads Model already finds it set.
        /// </summary>
        public TracepointListToolControl(ModelImpl model)
        {
            Model = model;
            InitializeComponent();
        }

        /// <summary>
        /// Set once; ModelImpl's constructor creates exactly one control for itself.
        /// </summary>
        public ModelImpl Model { get; }

        /// <summary>
        /// Double-click navigates to the source of the last selected tracepoint; any failure is
        /// shown to the user rather than thrown into the grid.
        /// </summary>
        private void HyperTreeGridBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                Model.GoToSelectedTracepoint();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        private void RescanTracepoints_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.RequestRescan();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        /// <summary>
        /// Feeds the tracker with the items the grid actually laid out, keeping only tree nodes.
        /// Failures are ignored so a layout pass never throws.
        /// </summary>
        private void HyperTreeGridBox_LayoutPassCompleted(object sender, HyperListBox.LayoutPassCompletedEventArgs e)
        {
            try
            {
                Model.OnItemsPresented(e.PresentedItems.OfType<TreeNodeBase2>().ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keys act only when something is selected and the control is not in edit mode, so Delete
        /// or Space typed while editing a cell reach the editor. The selection is read again for
        /// each operation. Handled keys are marked so the grid does no further processing; errors
        /// are ignored.
        /// </summary>
        private void HyperTreeGridBox_PreviewItemKeyDown(object sender, PreviewItemKeyDownArgs e)
        {
            try
            {
                var selection = Model.Tree.GetAllSelectedItems();
                if (selection != null && selection.Length != 0 && !ColorMath.IsInEditMode(this))
                {
                    if (e.Shortcut.Key == PortableKeyCode.Delete)
                    {
                        // Delete removes every selected node through the same operation the delete
                        // button uses.
                        Model.Collection.ApplyTracepointOperation(TracepointTree.TracepointOperation.Delete, Model.Tree.GetAllSelectedItems(), null);
                        e.IsHandled = true;
                    }
                    else if (e.Shortcut.Key == PortableKeyCode.Space)
                    {
                        Model.Collection.ApplyTracepointOperation(TracepointTree.TracepointOperation.Toggle, Model.Tree.GetAllSelectedItems(), null);
                        e.IsHandled = true;
                    }
                    else if (e.Shortcut.IsControlPlus(PortableKeyCode.X))
                    {
                        // Ctrl+X hands the selection to ToggleSelection; Ctrl+V then calls
                        // MoveSelectionTo with the last selected item as the target, a
                        // cut-and-paste style move.
                        Model.Collection.ToggleSelection(Model.Tree.GetAllSelectedItems());
                        e.IsHandled = true;
                    }
                    else if (e.Shortcut.IsControlPlus(PortableKeyCode.V))
                    {
                        Model.Collection.MoveSelectionTo(Model.Tree.GetLastSelectedItem());
                        e.IsHandled = true;
                    }
                }
            }
            catch
            {
            }
        }

        private void DeleteTracepoints_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ModifyTracepoints(TracepointTree.TracepointOperation.Delete);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        private void ToggleEnabled_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ModifyTracepoints(TracepointTree.TracepointOperation.Toggle);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        private void AddTracepoint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.AddNewTracepoint();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        private void ToggleHideEvents_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ToggleHideEvents();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        /// <summary>
        /// Maps a column's sort key to the tree's sort mode; any key without a match yields null,
        /// which makes a header click do nothing.
        /// </summary>
        private static TracepointTree.SortMode? TranslateSortMode(CommonColumnSortKey key)
        {
            switch (key)
            {
                case CommonColumnSortKey.Location:
                    return TracepointTree.SortMode.Location;
                case CommonColumnSortKey.Address:
                    return TracepointTree.SortMode.Address;
                case CommonColumnSortKey.Number:
                    return TracepointTree.SortMode.Number;
                case CommonColumnSortKey.Expression:
                    return TracepointTree.SortMode.Expression;
                case CommonColumnSortKey.EventCount:
                    return TracepointTree.SortMode.EventCount;
                case CommonColumnSortKey.Name:
                    return TracepointTree.SortMode.Name;
                default:
                    return null;
            }
        }

        private void HyperTreeGridBox_HeaderClicked(object sender, HeaderClickedEventArgs e)
        {
            try
            {
                // The header supplies its key as a string. For example "EventCount" parses to
                // CommonColumnSortKey.EventCount and becomes SortMode.EventCount, while a string
                // that does not parse gives null and leaves the sort order unchanged.
                var mode = Enum.TryParse(e.SortKey, out CommonColumnSortKey key) ? TranslateSortMode(key) : null;
                if (mode.HasValue)
                    Model.Collection.SetSortMode(mode.Value);
            }
            catch
            {
            }
        }

        private void GoToPreviousEvent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The reporter built for this control lets StepEvent show an informational message
                // when no further event is found.
                Model.StepEvent(ErrorReporter2.ForElement(this, false), ModelImpl.TraceNavigationType.Previous);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        private void GoToNextEvent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.StepEvent(ErrorReporter2.ForElement(this, false), ModelImpl.TraceNavigationType.Next);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        private void GoToFirstEvent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.StepEvent(ErrorReporter2.ForElement(this, false), ModelImpl.TraceNavigationType.First);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        private void GoToLastEvent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.StepEvent(ErrorReporter2.ForElement(this, false), ModelImpl.TraceNavigationType.Last);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        /// <summary>
        /// Dragging is allowed only while GroupingMode equals the enum's default value. The whole
        /// selection is dragged, or just the grabbed node when the selection is null.
        /// </summary>
        private void HyperTreeGridBox_LocateDraggedItem(object sender, DragLocateEventArgs e)
        {
            var node = e.Item as TreeNodeBase2;
            if (node != null && Model.GroupingMode == default(TracepointGroupingMode))
            {
                e.SetData(Model.Tree.GetAllSelectedItems() ?? new[] { node });
                e.SetEffects(DragDropEffects.Move);
            }
        }

        private void HyperTreeGridBox_DragEnter(object sender, DragEventArgs e)
        {
            // Only a drag that carries an array of tree nodes, as set when the drag starts, is
            // offered the move effect.
            if (DragDropHelper.GetData<TreeNodeBase2[]>(e) != null)
                DragDropHelper.SetEffects(e, DragDropEffects.Move);
        }

        private void HyperTreeGridBox_HyperDrop(object sender, HyperDropEventArgs e)
        {
            // Drops without a node array are ignored; otherwise the nodes are moved relative to
            // the node under the drop point.
            var nodes = e.GetData<TreeNodeBase2[]>();
            if (nodes != null)
            {
                try
                {
                    Model.Collection.MoveNodes(nodes, e.GetTarget<TreeNodeBase2>());
                }
                catch (Exception ex)
                {
                    ErrorReporter2.ReportError(this, ex);
                }
            }
        }

        private void NewVirtualFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.Collection.AddFolder();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        private void ExpandSelected_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passes true to SetAllExpanded; the collapse handler below passes false.
                Model.Collection.SetAllExpanded(true);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        private void CollapseSelected_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.Collection.SetAllExpanded(false);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportError(this, ex);
            }
        }

        public partial class ModelImpl : ToolWindowModelBase, IToolWindow2, IFocusAware, IDisposable
        {
            private partial class ShowWithEventsOnlyFilter : FilterableRoot<TreeNodeBase2>
            {
                /// <summary>
                /// The filter keeps its model so it can read the current scope each time it
                /// evaluates a node.
                /// </summary>
                public ShowWithEventsOnlyFilter(ModelImpl model)
                {
                    _Model = model;
                }

                /// <summary>
                /// FilterChanged is raised only on a real change, so setting the same value twice
                /// does not re-run the filter.
                /// </summary>
                public bool IsEnabled
                {
                    get { return _IsEnabled; }
                    set
                    {
                        if (_IsEnabled == value)
                            return;
                        _IsEnabled = value;
                        FilterChanged?.Invoke(this, EventArgs.Empty);
                    }
                }

                public event EventHandler FilterChanged;

                /// <summary>
                /// A tracepoint node is shown when UpdateMatchState returns true for the selected
                /// scope, which is null if there is no scope controller. Every other node kind gets
                /// Hide from this filter.
                /// </summary>
                public FilterResult ApplyFilterToNode(TreeNodeBase2 node)
                {
                    if (node is TracepointNode tracepointNode)
                    {
                        var scope = _Model.ScopeController?.SelectedScope;
                        return FilterResult.FromKind(
                            tracepointNode.UpdateMatchState(scope) ? FilterMatchKind.ShowAlways : FilterMatchKind.Hide);
                    }
                    return FilterResult.FromKind(FilterMatchKind.Hide);
                }

                public bool ShowAllNodes => !IsEnabled;

                /// <summary>
                /// Forces the tree to re-evaluate the filter without toggling IsEnabled; the timer
                /// uses it when match states have changed.
                /// </summary>
                internal void RaiseChangedEvent() => FilterChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Null while the workspace has no tracepoint source.
            /// </summary>
            public BackgroundTasks IndexingTaskContainer => _CurrentSource?.GetIndexingTask();
            public TracepointTree Collection { get; }

            /// <summary>
            /// The tree the grid shows: the collection's roots, with the events-only filter
            /// attached.
            /// </summary>
            public ObservableTree<TreeNodeBase2> Tree => Collection.Roots;

            /// <summary>
            /// Mirrors the filter's IsEnabled and notifies bindings only when the value actually
            /// changes. It is forced off whenever the trace session goes idle.
            /// </summary>
            public bool ShowTracepointsWithEventsOnly
            {
                get => _EventsOnlyFilter.IsEnabled;
                set
                {
                    if (_EventsOnlyFilter.IsEnabled == value)
                        return;
                    _EventsOnlyFilter.IsEnabled = value;
                    NotifyPropertyChanged(nameof(ShowTracepointsWithEventsOnly));
                }
            }

            /// <summary>
            /// Order matters here. _TracingGUI is set before anything that reads ScopeController,
            /// and the control exists before the timer and visibility monitor that take it. The
            /// filter is built before it is added to the collection's roots.
            /// OnTracepointSourceChanged is then called directly to attach to the current source
            /// and load or defer the first node list.
            /// </summary>
            public ModelImpl(IWorkspaceContext guiService, DocumentHost vsSite, Workspace currentWorkspace, DebuggerSession debugger, ITraceSession tracingGUI)
                : base((vsSite).AddChild("TracepointListToolControl"))
            {
                _Tracepoints = currentWorkspace;
                _DebuggerGUI = debugger.GetDebuggerGUI();
                _Debugger = debugger;
                _TracingGUI = tracingGUI;
                _TracingGUI.Updated += _TracingGUI_SessionChanged;
                _TracingGUI.StateChanged += _TracingGUI_GUIStateChanged;
                _Preferences = guiService.Cache.SettingsFile.GetPreferences<TracepointPreferences>();

                _Preferences.ValueChanged += OnPreferencesChanged;
                _Control = new TracepointListToolControl(this);
                _Workspace = guiService.Cache.Workspace;
                _GUIService = guiService.Owner;
                _EventsOnlyFilter = new ShowWithEventsOnlyFilter(this);
                Collection = new TracepointTree(_DebuggerGUI, _GUIService);
                Collection.Roots.AddFilter(_EventsOnlyFilter);
                // Passed an empty delegate; changed nodes are pulled from the tracker with
                // GetAndClearChangedNodes instead.
                _PresentedNodesTracker = new PresentedNodeTracker<TreeNodeBase2>(delegate { });
                _UpdateTimer = new UiTimer(_Control, 500, OnTimerTick);
                PortableSimpleControl.MonitorVisibility(_Control, OnVisibilityChanged);
                _Tracepoints.TracepointSourceChanged += OnTracepointSourceChanged;
                OnTracepointSourceChanged();
                // Lets the workspace ask this window for a suggested name when a new tracepoint is
                // created.
                _Tracepoints.GetSuggestedTracepointPipeName += new Func<string>(this.GetSuggestedTracepointPipeName);
                _WorkspacePreferences = _Workspace?.GetPreferenceStore<WorkspaceLevelTracingPreferences>();
                if (_WorkspacePreferences != null)
                {
                    _WorkspacePreferences.ValueChanged += OnWorkspacePreferencesEvent;
                    // Restores saved tree state from the workspace preferences; a null value is
                    // passed through when nothing was stored.
                    Collection.ChangeListener.RestoreTreeState(_WorkspacePreferences.GetValue()?.TracepointNodeState);
                }
                UpdateGUIState();
            }

            /// <summary>
            /// On a ChunkUpdate, the current tree state is written into the preferences about to be
            /// stored. On a LoadedChunk, the stored state is restored and the nodes are rebuilt, or
            /// marked for rebuild if hidden. Other event kinds are ignored.
            /// </summary>
            private void OnWorkspacePreferencesEvent(IPageCollectionSource<WorkspaceLevelTracingPreferences> sender, ChunkEvent<WorkspaceLevelTracingPreferences> e)
            {
                if (e is ChunkEvent<WorkspaceLevelTracingPreferences>.ChunkUpdate postSave)
                {
                    postSave.NewPreferences.TracepointNodeState = Collection.ChangeListener.SaveTreeState();
                }
                else if (e is ChunkEvent<WorkspaceLevelTracingPreferences>.LoadedChunk)
                {
                    Collection.ChangeListener.RestoreTreeState(sender.GetValue()?.TracepointNodeState);
                    RebuildNodesOrDefer();
                }
            }

            /// <summary>
            /// ConfirmMoves is turned on at every run-state change. When the session becomes idle,
            /// the events-only filter is switched off, and the collection and bindings get the new
            /// state.
            /// </summary>
            private void _TracingGUI_GUIStateChanged(ITraceSession sender, RunState state)
            {
                Collection.ConfirmMoves = true;
                if (state == RunState.Idle)
                    ShowTracepointsWithEventsOnly = false;
                UpdateGUIState();
            }

            public ScopeController ScopeController => _TracingGUI.Session.Scope;

            /// <summary>
            /// Each session update re-points the navigator at the current viewer's navigator, or at
            /// null when there is no viewer.
            /// </summary>
            private void _TracingGUI_SessionChanged(object sender, EventArgs e)
            {
                Navigator = _TracingGUI.Viewer?.Navigator;
            }

            /// <summary>
            /// While the events-only filter is on, the filter is re-run only if some tracepoint's
            /// match state changed for the current scope. This avoids re-filtering on every tick.
            /// The event counts of nodes the tracker marks as changed are then refreshed.
            /// </summary>
            private void OnTimerTick()
            {
                if (ShowTracepointsWithEventsOnly)
                {
                    var scope = ScopeController.SelectedScope;
                    if (Collection.AllTracepoints.Any(n => !n.MatchUnchanged(scope)))
                        _EventsOnlyFilter.RaiseChangedEvent(); //Need to re-evaluate filtered nodes
                }

                // Draining the tracker empties it, so nodes consumed here are not seen by the
                // selection or source handlers, and the reverse.
                foreach (var n in _PresentedNodesTracker.GetAndClearChangedNodes())
                    (n as TracepointNode)?.NotifyEventCountIfChanged();
            }

            /// <summary>
            /// The setter moves the SelectedEventsChanged subscription from the old navigator to
            /// the new one, so only one navigator is observed. It then resyncs the highlighting
            /// right away. Dispose sets it to null to detach.
            /// </summary>
            private ITraceEventNavigator Navigator
            {
                get { return _Navigator; }
                set
                {
                    if (_Navigator == value)
                        return;
                    if (_Navigator != null)
                        _Navigator.SelectedEventsChanged -= OnSelectedEventsChanged;
                    _Navigator = value;
                    if (_Navigator != null)
                        _Navigator.SelectedEventsChanged += OnSelectedEventsChanged;
                    OnSelectedEventsChanged(null, null);
                    NotifyPropertyChanged(nameof(Navigator));
                }
            }

            /// <summary>
            /// Collects the coded tracepoints behind the selected events, dropping any step that
            /// yields null. With no navigator or no selection it uses an empty set, so highlighting
            /// from an earlier selection is cleared. It then refreshes the bold state of changed
            /// presented nodes.
            /// </summary>
            private void OnSelectedEventsChanged(object sender, SelectedEventsChangedEventArgs e)
            {
                var selection = Navigator?.SelectedEvents?.Select(v => v?.Tracepoint?.LogicalTracepoint?.ToCodedTracepoint()).Where(x => x != null).ToHashSet();
                if (selection == null)
                    selection = new HashSet<CodedTracepoint>();

                Collection.SetSelectedTracepoints(selection);
                foreach (var n in _PresentedNodesTracker.GetAndClearChangedNodes())
                    (n as TracepointNode)?.NotifyBoldChanged();
            }

            /// <summary>
            /// Pushes the current run state into the collection before raising the notifications
            /// that depend on it.
            /// </summary>
            private void UpdateGUIState()
            {
                Collection.SessionState = GUIState;
                NotifyPropertyChanged(nameof(GUIState));
                NotifyPropertyChanged(nameof(HasEvents));
            }

            /// <summary>
            /// Any preference change may alter the columns or the grouping, so every derived
            /// property is re-announced and the nodes are rebuilt, or the rebuild is deferred if
            /// the control is hidden.
            /// </summary>
            private void OnPreferencesChanged(PreferenceHolder<TracepointPreferences> sender, PreferenceChangedArgs<TracepointPreferences> e)
            {
                NotifyPropertyChanged(nameof(ShowLocationColumn));
                NotifyPropertyChanged(nameof(ShowSymbolColumn));
                NotifyPropertyChanged(nameof(ShowLevelColumn));
                NotifyPropertyChanged(nameof(GroupingMode));
                NotifyPropertyChanged(nameof(CreateNewTracepointsInSelectedFolder));

                RebuildNodesOrDefer();
            }

            /// <summary>
            /// The column and folder setters follow one pattern: return early when nothing changes,
            /// write through the object MarkUnsaved returns, then raise the preference-level and
            /// binding-level change notifications.
            /// </summary>
            public bool ShowLocationColumn
            {
                get => _Preferences.Value.ShowLocationColumn;
                set
                {
                    if (_Preferences.Value.ShowLocationColumn == value)
                        return;
                    _Preferences.MarkUnsaved().ShowLocationColumn = value;
                    _Preferences.NotifyValueChanged();
                    NotifyPropertyChanged(nameof(ShowLocationColumn));
                }
            }

            public bool ShowSymbolColumn
            {
                get => _Preferences.Value.ShowSymbolColumn;
                set
                {
                    if (_Preferences.Value.ShowSymbolColumn == value)
                        return;
                    _Preferences.MarkUnsaved().ShowSymbolColumn = value;
                    _Preferences.NotifyValueChanged();
                    NotifyPropertyChanged(nameof(ShowSymbolColumn));
                }
            }

            public bool ShowLevelColumn
            {
                get => _Preferences.Value.ShowLevelColumn;
                set
                {
                    if (_Preferences.Value.ShowLevelColumn == value)
                        return;
                    _Preferences.MarkUnsaved().ShowLevelColumn = value;
                    _Preferences.NotifyValueChanged();
                    NotifyPropertyChanged(nameof(ShowLevelColumn));
                }
            }

            public bool CreateNewTracepointsInSelectedFolder
            {
                get => _Preferences.Value.CreateNewTracepointsInSelectedFolder;
                set
                {
                    if (_Preferences.Value.CreateNewTracepointsInSelectedFolder == value)
                        return;
                    _Preferences.MarkUnsaved().CreateNewTracepointsInSelectedFolder = value;
                    _Preferences.NotifyValueChanged();
                    NotifyPropertyChanged(nameof(CreateNewTracepointsInSelectedFolder));
                }
            }

            /// <summary>
            /// Reports Idle when there is no tracing GUI.
            /// </summary>
            public RunState GUIState => _TracingGUI?.State ?? RunState.Idle;

            public bool HasEvents => _TracingGUI?.State != RunState.Idle;

            /// <summary>
            /// Derived from the grouping mode, which is why the GroupingMode setter also announces
            /// this property.
            /// </summary>
            public bool ShowTimestampColumn => GroupingMode == TracepointGroupingMode.ByTime;

            public TracepointGroupingMode GroupingMode
            {
                get => _Preferences.Value.GroupingMode;
                set
                {
                    if (_Preferences.Value.GroupingMode == value)
                        return;
                    _Preferences.MarkUnsaved().GroupingMode = value;
                    _Preferences.NotifyValueChanged();
                    NotifyPropertyChanged(nameof(GroupingMode));
                    NotifyPropertyChanged(nameof(ShowTimestampColumn));
                }
            }

            /// <summary>
            /// Tells the tracker about visibility and runs any rebuild that was deferred while the
            /// control was hidden.
            /// </summary>
            private void OnVisibilityChanged(bool isVisible)
            {
                _IsVisible = isVisible;
                _PresentedNodesTracker.SetVisible(isVisible);
                if (_IsVisible && _NodeRebuildPending)
                    RebuildNodes();
            }

            /// <summary>
            /// Moves the indexing-completed subscription to the workspace's current source
            /// (possibly null), then refreshes the nodes, the indexing task binding and the bold
            /// state.
            /// </summary>
            private void OnTracepointSourceChanged()
            {
                if (_CurrentSource != null)
                    _CurrentSource.BackgroundIndexingCompleted -= OnTracepointsUpdated;
                _CurrentSource = _Tracepoints.GetTracepointSource();
                if (_CurrentSource != null)
                    _CurrentSource.BackgroundIndexingCompleted += OnTracepointsUpdated;
                OnTracepointsUpdated();
                NotifyPropertyChanged(nameof(IndexingTaskContainer));
                foreach (var n in _PresentedNodesTracker.GetAndClearChangedNodes())
                    (n as TracepointNode)?.NotifyBoldChanged();
            }

            /// <summary>
            /// Handler for the source's BackgroundIndexingCompleted. Like RebuildNodesOrDefer, it
            /// only records a pending rebuild while the control is hidden.
            /// </summary>
            private void OnTracepointsUpdated()
            {
                if (!_IsVisible)
                    _NodeRebuildPending = true;
                else
                    RebuildNodes();
            }

            private void RebuildNodesOrDefer()
            {
                if (!_IsVisible)
                    _NodeRebuildPending = true;
                else
                    RebuildNodes();
            }

            /// <summary>
            /// Clears the pending flag first, then loads a fresh cache from the current source, or
            /// null when there is none, using the current grouping mode.
            /// </summary>
            private void RebuildNodes()
            {
                _NodeRebuildPending = false;
                Collection.LoadTracepoints(_CurrentSource?.BuildTracepointCache(), _Preferences.Value.GroupingMode);
            }


            public string Name => "Tracepoints";
            public object Icon => null;
            public object Control => _Control;
            public event EventHandler TitleChanged;
            public event EventHandler RequestActivation;
            public event EventHandler RequestClose;

            public void OnFocusStateChanged(FocusState foregroundChangeType)
            {
            }

            /// <summary>
            /// Detaches each handler and callback attached in the constructor and in the source and
            /// navigator setters, disposes the timer and every top-level node, then the base.
            /// </summary>
            public override void Dispose()
            {
                _Preferences.ValueChanged -= OnPreferencesChanged;
                _Tracepoints.TracepointSourceChanged -= OnTracepointSourceChanged;
                _Tracepoints.GetSuggestedTracepointPipeName -= new Func<string>(this.GetSuggestedTracepointPipeName);
                if (_CurrentSource != null)
                    _CurrentSource.BackgroundIndexingCompleted -= OnTracepointsUpdated;
                _TracingGUI.Updated -= _TracingGUI_SessionChanged;
                _TracingGUI.StateChanged -= _TracingGUI_GUIStateChanged;
                Navigator = null;
                _UpdateTimer.Dispose();
                if (_WorkspacePreferences != null)
                    _WorkspacePreferences.ValueChanged -= OnWorkspacePreferencesEvent;
                foreach (var n in Tree.Nodes)
                    n.Dispose();
                base.Dispose();
            }

            internal void GoToSelectedTracepoint()
            {
                // Uses the last selected item. When that item is not a tracepoint node, or nothing
                // is selected, a new DebuggerSourceLocation is used, and navigation happens only
                // if the location is valid.
                var location = (Tree.GetLastSelectedItem() as TracepointNode)?.Tracepoint.GetPreferredSourceLocation() ?? new DebuggerSourceLocation();
                if (location.IsValid)
                    _DebuggerGUI.GoToSource(location, null, false);
            }

            /// <summary>
            /// Rebuilds at once, even while hidden, then asks the source to discard its results for
            /// disk content.
            /// </summary>
            internal void RequestRescan()
            {
                RebuildNodes();
                _CurrentSource?.DiscardResultsForDiskContent(true);
            }

            /// <summary>
            /// The new state is the opposite of the first selected tracepoint that has runtime
            /// properties, applied to all such tracepoints. For example, if the first is shown and
            /// the others hidden, all become hidden. Tracepoints without runtime properties are
            /// skipped, and the session's event filter is invalidated so the change takes effect.
            /// </summary>
            internal void ToggleHideEvents()
            {
                var tpValues = Tree.GetAllSelectedItems().EnsureNotNull().OfType<TracepointNode>().ToArray();
                if (tpValues.Length == 0)
                    return;
                var first = tpValues.FirstOrDefault(a => a.Tracepoint.TryGetRuntimeProperties() != null);
                if (first == null)
                    return;
                var newState = !first.Tracepoint.TryGetRuntimeProperties().HideEvents;
                foreach (var a in tpValues)
                {
                    if (a.Tracepoint.TryGetRuntimeProperties() != null)
                        a.Tracepoint.TryGetRuntimeProperties().HideEvents = newState;
                }
                _TracingGUI?.Session?.TraceEvents?.InvalidateFilter();
            }

            internal void ModifyTracepointName(TracepointTree.TracepointRename[] requests)
            {
                Collection.ApplyRenames(requests);
            }

            /// <summary>
            /// With no explicit items, the operation applies to the current selection.
            /// </summary>
            internal void ModifyTracepoints(TracepointTree.TracepointOperation command, TreeNodeBase2[] allItems = null)
            {
                Collection.ApplyTracepointOperation(command, allItems ?? Tree.GetAllSelectedItems(), null);
            }

            public void AddNewTracepoint()
            {
                _TracingGUI.Start();
            }

            /// <summary>
            /// Expands every ancestor of the found node so it can be shown, then selects it.
            /// Nothing happens if the tracepoint is not in the tree.
            /// </summary>
            internal void SelectTracepoint(CodedTracepoint tp)
            {
                var node = LocateTracepointNodeRecursively(Tree.Nodes, tp);
                if (node != null)
                {
                    for (var p = node.ParentItem; p != null; p = p.ParentItem)
                        p.SetIsExpandedFromGUIThread(true, ExpandSource.Programmatic);
                    Tree.Select(node);
                }
            }

            /// <summary>
            /// Depth-first search in pre-order; the first node whose tracepoint equals tp wins, and
            /// null means no match.
            /// </summary>
            private TracepointNode LocateTracepointNodeRecursively(ChildCollection<TreeNodeBase2> nodes, CodedTracepoint tp)
            {
                foreach (var node in nodes)
                {
                    if (node is TracepointNode wrapped && wrapped.Tracepoint == tp)
                        return wrapped;
                    if (node.HasChildren)
                    {
                        var found = LocateTracepointNodeRecursively(node.GetChildren(), tp);
                        if (found != null)
                            return found;
                    }
                }
                return null;
            }

            internal void OnItemsPresented(TreeNodeBase2[] presentedItems)
            {
                _PresentedNodesTracker.ReportPresentedNodes(presentedItems);
            }

            #region event navigation
            public enum TraceNavigationType { First, Previous, Next, Last }

            /// <summary>
            /// Steps through the events of all selected tracepoints that have runtime properties,
            /// treated as one union set; with none, it returns quietly. Next and Previous start
            /// from the first selected event and throw if there is none, which the calling handler
            /// reports. First and Last start from no event. Previous and Last read backward, the
            /// others forward.
            /// </summary>
            internal void StepEvent(ErrorReporter2 control, TraceNavigationType type)
            {
                var session = _TracingGUI.Viewer;
                var tracepoints = Tree.GetAllSelectedItems().EnsureNotNull().OfType<TracepointNode>().Select(v => v.Tracepoint?.TryGetRuntimeProperties()).WhereNotNullArray();
                if (tracepoints.IsNullOrEmpty())
                    return;

                ITraceEvent firstEvent;
                if (type == TraceNavigationType.Next || type == TraceNavigationType.Previous)
                {
                    firstEvent = session.Navigator.SelectedEvents?.FirstOrDefault();
                    if (firstEvent == null)
                        throw new Exception("Please select an event first");
                }
                else
                    firstEvent = null;
                // The backend of the first tracepoint serves the whole union.
                var nextEvent = tracepoints[0].GetTraceEventBackend().StepToEvent(new TracepointEventSet.Union(tracepoints), firstEvent, null);

                var condition = type == TraceNavigationType.Previous || type == TraceNavigationType.Last ? ReadMode.Backward : ReadMode.Forward;
                var candidate = nextEvent.FindNextMatchingEvent(condition);
                if (candidate != null)
                    session.Navigator.SetSelectedEvents(TraceSession.StepEvent, false, candidate);
                else
                    control.Messages.ShowMessage("Could not find any more events related to selected tracepoints", CommonMessageBoxImageType.Info);
            }
            #endregion

            /// <summary>
            /// Returns null when new tracepoints should not go into the selected folder. Otherwise
            /// it takes the nearest folder among the last selected item and its ancestors, appends
            /// one empty segment to its name path, and sanitizes the result. For example, path A/B
            /// becomes the three segments A, B and an empty one. When no folder is found, null is
            /// passed to the sanitizer.
            /// </summary>
            private string GetSuggestedTracepointPipeName()
            {
                if (!CreateNewTracepointsInSelectedFolder)
                    return null;
                var folder = CollectionOps.FirstOfType<TracepointFolder>(CollectionOps.SelfAndParents(Tree.GetLastSelectedItem(), n => n.ParentItem));
                var path = folder?.GetNamePath(true)?.AppendSlow("").ToArray();
                return PathHelper.SanitizeTracepointName(path);
            }
        }
    }
}
