/*
 * Shows a tree of global symbols, filled either by text or full-tree lookups against an indexing
 * driver, or by a fixed named symbol set published by the symbol navigator. The control forwards
 * user actions to ModelImpl, which subscribes to navigator events in its constructor and removes
 * them in Dispose. IncrementalSymbolNodeSet starts each SymbolLookupOperation, and its
 * Lookup_Updated callback rebuilds either the tree roots or one node's children, dropping updates
 * from superseded operations. While a fixed set is attached, visibility and index-location
 * refreshes are skipped, and the text filter is applied locally through the tree's filter instead
 * of a new lookup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dravidor.Core.Interfaces;
using Dravidor.Core.Tools;
using Dravidor.GUI;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Adapters;
using Dravidor.GUI.Portable.Controls.Specialized;
using Dravidor.GUI.Portable.Controls.Status;
using Dravidor.GUI.Portable.Controls.Trees;
using Dravidor.GUI.Portable.Tools;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Tools;
using DravidorDevTools.SymbolIndexes;
using DravidorDevTools.Tools;
using Avalonia.Threading;
using Dravidor.Core.Types;
using DravidorDevTools.Color;
using DravidorDevTools.OutputParsers;


namespace Dravidor.IDE.GUI.ToolWindows
{
    public partial class GlobalSymbolsToolWindow : UserControl
    {
        private readonly WpfUserControlGUIService _GUIService;

        /// <summary>
        /// Model is assigned before InitializeComponent, so it already exists when the markup is
        /// loaded.
        /// </summary>
        public GlobalSymbolsToolWindow(IGlobalUIServiceProvider provider)
        {
            _GUIService = new WpfUserControlGUIService(this);
            Model = new ModelImpl(provider, this);

            InitializeComponent();
        }

        public ModelImpl Model { get; }

        /// <summary>
        /// Each event handler catches any exception and reports it through FatalError instead of
        /// letting it escape into the UI event loop.
        /// </summary>
        private void Cancel_Click(object sender, EventArgs e)
        {
            try
            {
                Model.CancelIndexing();
            }
            catch (Exception ex)
            {
                this.FatalError(ex);
            }
        }

        /// <summary>
        /// A double tap opens the selected symbol; marking the event handled stops it from being
        /// processed further.
        /// </summary>
        private void GridListBox_MouseDoubleClick(object sender, TappedEventArgs e)
        {
            try
            {
                Model.GoToSelection();
                e.Handled = true;
            }
            catch (Exception ex)
            {
                this.FatalError(ex);
            }
        }

        private void RemoveFixedSet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.RemoveFixedSet();
            }
            catch (Exception ex)
            {
                this.FatalError(ex);
            }
        }

        /// <summary>
        /// View model for the window: it owns the symbol tree, the known language list, the active
        /// language, and the optional attached fixed set that takes the tree over from incremental
        /// lookups.
        /// </summary>
        public class ModelImpl : ToolWindowViewModel
        {
            private SymbolNavigationManager _Navigator;
            private readonly GlobalSymbolsToolWindow _Control;
            private readonly UIService _IDE;
            private readonly IncrementalSymbolNodeSet _IncrementalSet;
            /// <summary>
            /// Text shown when the tree has nothing to display; it is cleared to null whenever a
            /// lookup starts or a fixed set is attached.
            /// </summary>
            private string _FallbackText;

            public string FallbackText
            {
                get => _FallbackText;
                private set
                {
                    _FallbackText = value;
                    FirePropertyChanged(nameof(FallbackText));
                }
            }

            public HyperTreeModel<DiscoveredGlobalSymbolNodeBase> Tree { get; } = new HyperTreeModel<DiscoveredGlobalSymbolNodeBase>(true);

            public ModelImpl(IGlobalUIServiceProvider provider, GlobalSymbolsToolWindow control) : base(
                provider, provider.Localize("Symbols"), control, "Symbols",
                ToolWindowIcons.Symbols)
            {
                _Navigator = provider.IDE.SymbolNavigator;
                _Control = control;
                _IDE = provider.IDE;
                _IncrementalSet = new IncrementalSymbolNodeSet(this);
                // These three subscriptions are removed in Dispose; any new subscription needs a
                // matching removal there.
                _IDE.SymbolNavigator.SyntheticSymbolSetPublished += Navigator_SyntheticSymbolSetPublished;
                _IDE.SymbolNavigator.IndexLocationChanged += Navigator_IndexLocationChanged;
                _IDE.SymbolNavigator.ActiveGlobalOperationChanged += Navigator_ActiveGlobalOperationChanged;
                // Only languages reporting IsIndexingPossible are listed up front, keyed by
                // LanguageID; other languages can still be added later by
                // UpdateLastUsedLanguageContext.
                _KnownLanguages = _IDE.SymbolIndexingManager.GetSupportedIndexingLanguages().Where(info => info.IsIndexingPossible)
                    .Select(info => new LanguageContext(info))
                    .ToOverridingDictionary(ctx => ctx.Record.LanguageID);
                FallbackText = "Open a workspace to view symbols";
                // Becoming visible refreshes the tree, but UpdateIncrementalIndexIfNeeded does
                // nothing while a fixed set is attached.
                control.MonitorVisibility(visible =>
                {
                    if (visible) UpdateIncrementalIndexIfNeeded();
                });
            }

            private void Navigator_ActiveGlobalOperationChanged(object sender, EventArgs e)
            {
                UpdateStatus();
            }

            /// <summary>
            /// Builds a new array on each read, sorted by lower-cased display name so ordering
            /// ignores case.
            /// </summary>
            public LanguageContext[] KnownLanguages => _KnownLanguages.Values.OrderBy(ctx => ctx.Record.DisplayName.ToLower()).ToArray();
            
            public LanguageContext ActiveLanguageContext
            {
                get => _ActiveLanguageContext;
                set => SetActiveLanguageContext(value, true);
            }

            /// <summary>
            /// The update flag is false when called from UpdateLastUsedLanguageContext during a
            /// lookup start; passing true there would start a second lookup from inside the first.
            /// </summary>
            private void SetActiveLanguageContext(LanguageContext ctx, bool update)
            {
                if (ctx == _ActiveLanguageContext) return;
                _ActiveLanguageContext = ctx;
                FirePropertyChanged(nameof(ActiveLanguageContext));
                if (update)
                    _IncrementalSet.BeginUpdating(false);
            }

            private void Navigator_IndexLocationChanged(object sender, EventArgs e)
            {
                UpdateIncrementalIndexIfNeeded();
            }

            /// <summary>
            /// With ignoreEditGeneration true, BeginUpdating only runs a lookup if documents were
            /// edited since the last one, e.g. last generation 7 and current 7 means no lookup.
            /// </summary>
            private void UpdateIncrementalIndexIfNeeded(bool ignoreEditGeneration = false)
            {
                if (_AttachedNamedSymbolSet == null)
                    _IncrementalSet.BeginUpdating(ignoreEditGeneration);
            }

            Dictionary<string, LanguageContext> _KnownLanguages;
            private LanguageContext _ActiveLanguageContext;
            
            /// <summary>
            /// A driver whose language was not listed, for example one not marked as indexable,
            /// gets a new context, and KnownLanguages is re-announced; the driver is cached and
            /// made active without triggering another lookup.
            /// </summary>
            private void UpdateLastUsedLanguageContext(IIndexingDriver driver)
            {
                if (!_KnownLanguages.TryGetValue(driver.LanguageID, out var context))
                {
                    _KnownLanguages[driver.LanguageID] = context = new LanguageContext(new LanguageIndexingInfo(driver.LanguageID, driver.DisplayName));
                    FirePropertyChanged(nameof(KnownLanguages));
                }
                context.DriverIfKnown = driver;
                SetActiveLanguageContext(context, false);
            }

            public class LanguageContext
            {
                public readonly LanguageIndexingInfo Record;

                /// <summary>
                /// We can't store this within <see cref="Record"/> as this would leak existing drivers after an IDE reload.
                /// </summary>
                public IIndexingDriver DriverIfKnown { get; set; }

                public override string ToString() => Record.DisplayName;

                public LanguageContext(LanguageIndexingInfo record)
                {
                    Record = record;
                }
            }

            /// <summary>
            /// A null set is ignored, so a publish never detaches the current set; only
            /// RemoveFixedSet clears it.
            /// </summary>
            private void Navigator_SyntheticSymbolSetPublished(SymbolNavigationManager sender, NamedSymbolNodeSet set)
            {
                if(set != null)
                    AttachedNamedSymbolSet = set;
            }

            public override void Dispose()
            {
                _IDE.SymbolNavigator.SyntheticSymbolSetPublished -= Navigator_SyntheticSymbolSetPublished;
                _IDE.SymbolNavigator.IndexLocationChanged -= Navigator_IndexLocationChanged;
                _IDE.SymbolNavigator.ActiveGlobalOperationChanged -= Navigator_ActiveGlobalOperationChanged;
                base.Dispose();
            }

            /// <summary>
            /// Concatenates "Filter" and the symbols node's accessible name with no separator.
            /// </summary>
            public string FilterTip => "Filter" + ((SystematicNodeWithChildren)SystematicNode).Children[CommonToolWindowType.Symbols].AccessibleName;

            /// <summary>
            /// Activation passes true, so a fresh lookup runs only if document edits happened since
            /// the last one.
            /// </summary>
            public override void OnDockAction(DockActionEventArgs args)
            {
                base.OnDockAction(args);
                if (args.IsActivated)
                {
                    try
                    {
                        UpdateIncrementalIndexIfNeeded(true);
                    }
                    catch (Exception ex)
                    {
                        this.FatalError(ex);
                    }
                }
            }

            /// <summary>
            /// Runs the incremental lookups: holds the current operation, the status timer, the
            /// last edit generation, the remembered selection, and the names of loader nodes the
            /// user expanded.
            /// </summary>
            private class IncrementalSymbolNodeSet : IIndexingNotificationHandler
            {
                /// <summary>
                /// Starts at -1 so the first edit-generation check starts a lookup unless the IDE
                /// itself reports -1.
                /// </summary>
                private int _LastEditGeneration = -1;
                /// <summary>
                /// UniqueNames of expanded loader nodes; each full-tree request is built from this
                /// set so expansions carry over when the tree is rebuilt.
                /// </summary>
                private HashSet<string> _NodesExpandedByUser = new HashSet<string>();

                private string _TextFilter;

                public string TextFilter
                {
                    get => _TextFilter;
                    set
                    {
                        // An unchanged value returns early; otherwise the running operation is
                        // cancelled, an empty filter reloads the full tree and any other text
                        // starts a lookup capped at MaxResults.
                        if (value == _TextFilter)
                            return;
                        _TextFilter = value;
                        _Operation?.Cancel();
                        if (string.IsNullOrEmpty(value))
                            BeginUpdating(false);
                        else
                            BeginUpdatingWithRequest(new SymbolLookupRequest(value)
                            {
                                MaxResults = MaxResults,
                            });
                    }
                }

                private ModelImpl _Model;
                private SymbolLookupOperation _Operation;
                private Timer _Timer;
                private SymbolIdentifier _BestAutoSelection;

                public IncrementalSymbolNodeSet(ModelImpl model)
                {
                    _Model = model;
                }

                /// <summary>
                /// Updates from any operation other than the current one are dropped, so a
                /// cancelled or superseded lookup cannot overwrite newer results.
                /// </summary>
                private void Lookup_Updated(SymbolLookupOperation.UpdateInfo u)
                {
                    var lookup = u.Operation;
                    if (lookup != _Operation)
                        return;
                    // On completion the operation is released and the status timer stopped, so
                    // UpdateStatus then reflects only the navigator's state.
                    if (u.AssumeCompleted)
                    {
                        _Operation = null;
                        DisposableHelpers.Dispose(ref _Timer);
                    }

                    // Status is refreshed even for a cancelled operation, before its results are
                    // discarded.
                    _Model.UpdateStatus();
                    if (lookup.IsCanceled)
                        return;

                    // Notifications are suppressed so the clear-and-refill below shows up as one
                    // tree change.
                    using (_Model.Tree.SuppressUpdateNotifications())
                    {
                        DiscoveredGlobalSymbolNodeBase bestSelection = null;
                        // A request scoped to a parent node, as sent from IndexingRootChanged,
                        // refreshes only that node's children; otherwise the roots are replaced.
                        var collection = lookup.Request.ParentNode?.Children ?? _Model.Tree.Roots;

                        // The collection is cleared and refilled on every update, so each update
                        // carries the full symbol list for that level.
                        collection.Clear();
                        foreach (var e in u.Symbols.EnsureNotNull())
                        {
                            collection.Add(e);
                            AttachPresenterAndLocateSelectedNodeRecursively(e, lookup.Request.RecycledNodeAffinity,
                                ref bestSelection);
                        }

                        // The selection found is the last match in the post-order walk, compared
                        // ignoring member IDs, and its ancestors are expanded to show it.
                        if (bestSelection != null)
                            _Model.Tree.ExpandAndSelectTreeItem(bestSelection);
                        // The empty-result message appears only once the lookup is complete; with
                        // no active context the language name is blank.
                        if (_Model.Tree.Roots.Count == 0 && u.AssumeCompleted)
                            _Model.FallbackText = "Could not find any " + _Model.ActiveLanguageContext?.Record.DisplayName + " symbols";
                        // A placeholder node marks that results were cut short.
                        if (lookup.TemporarilyLimitedResults)
                            _Model.Tree.Roots.Add(new TransientTreeNode());
                    }
                }

                /// <summary>
                /// Walks the node and all descendants, children before the node itself, registering
                /// this set as presenter on every ChildSymbolsLoaderNode.
                /// </summary>
                void AttachPresenterAndLocateSelectedNodeRecursively(DiscoveredGlobalSymbolNodeBase node, SymbolIdentifier expectedId,
                    ref DiscoveredGlobalSymbolNodeBase selectable)
                {
                    if (node is ChildSymbolsLoaderNode ln)
                        ln.AddPresenter(this);
                    foreach (var child in node.Children)
                        AttachPresenterAndLocateSelectedNodeRecursively(child, expectedId, ref selectable);
                    if (SymbolIdentifier.EqualsIgnoringMemberID(node.SymbolIdentifier, expectedId))
                        selectable = node;
                }

                /// <summary>
                /// Order matters: remember the selection, restart the status timer, record the edit
                /// generation, resolve the driver, then cancel the old operation and start the new
                /// one.
                /// </summary>
                private void BeginUpdatingWithRequest(SymbolLookupRequest req)
                {
                    _Model.FallbackText = null;
                    // If a symbol node is selected its identifier is remembered; otherwise the
                    // previously remembered one is reused, so reselection survives several
                    // rebuilds.
                    if (_Model.Tree.SelectedNode is DiscoveredGlobalSymbolNodeBase sn)
                        _BestAutoSelection = sn.SymbolIdentifier;
                    req.RecycledNodeAffinity = _BestAutoSelection;
                    DisposableHelpers.Dispose(ref _Timer);
                    // The timer drives UpdateStatus while the lookup runs and is disposed when an
                    // update reports completion or the next request starts.
                    _Timer = Timer.Start(_Model._Control, 500, _Model.UpdateStatus);
                    _LastEditGeneration = _Model._IDE.CurrentDocumentEditGeneration;
                    IIndexingDriver driver;
                    // Driver resolution prefers the active context's cached driver, then the
                    // manager's lookup by LanguageID; with no active context the active
                    // workspace's project is used if it is an indexing driver, and otherwise no
                    // lookup is started.
                    if (_Model._ActiveLanguageContext is { } ctx)
                        driver = ctx.DriverIfKnown ?? _Model._IDE.SymbolIndexingManager.GetIndexingDriverByLanguageID(ctx.Record.LanguageID);
                    else
                    {
                        driver = ((_Model._IDE.VsaProjectsManager.ActiveWorkspace as ITwoLevelProject)?.ProjectTree as ProjectTreeNodeWithCodeModel)?.Project as IIndexingDriver;
                        if (driver == null)
                            return;
                    }
                    _Model.UpdateLastUsedLanguageContext(driver);

                    // The old operation is cancelled before being replaced; its later updates then
                    // fail the identity check in Lookup_Updated.
                    _Operation?.Cancel();
                    _Operation = new SymbolLookupOperation(_Model._IDE.GlobalThreadManager, req, Lookup_Updated);
                    _Model._IDE.SymbolNavigator.BeginGlobalLookup(driver, _Operation);
                    _Model.UpdateStatus();
                }

                private int MaxResults => _Model._IDE.SymbolNavigator.MaxSymbolsToSearch;

                /// <summary>
                /// Full-tree lookup seeded with the user-expanded node names; see
                /// UpdateIncrementalIndexIfNeeded for the edit-generation check.
                /// </summary>
                public void BeginUpdating(bool ignoreEditGeneration)
                {
                    if (!ignoreEditGeneration || _Model._IDE.CurrentDocumentEditGeneration != _LastEditGeneration)
                        BeginUpdatingWithRequest(new SymbolLookupRequest(_NodesExpandedByUser)
                        {
                            MaxResults = MaxResults
                        });
                }

                /// <summary>
                /// Records the node's expansion state by UniqueName for later full rebuilds, and
                /// when asked, reloads just that node's subtree with a request scoped to it.
                /// </summary>
                void IIndexingNotificationHandler.IndexingRootChanged(ChildSymbolsLoaderNode node, bool wasExpanded,
                    bool rebuildSymbolCacheImmediately)
                {
                    try
                    {
                        if (wasExpanded)
                            _NodesExpandedByUser.Add(node.UniqueName);
                        else
                            _NodesExpandedByUser.Remove(node.UniqueName);

                        if (rebuildSymbolCacheImmediately)
                            BeginUpdatingWithRequest(new SymbolLookupRequest(node));
                    }
                    catch (Exception ex)
                    {
                        _Model.FatalError(ex);
                    }
                }
            }

            /// <summary>
            /// Needs a driver cached by an earlier lookup and a valid selected identifier; a
            /// missing selection falls back to default, which fails IsValid and is ignored.
            /// </summary>
            public void GoToSelection()
            {
                var driver = ActiveLanguageContext?.DriverIfKnown;
                if (driver == null)
                    return;
                var sel = Tree.SelectedNode?.SymbolIdentifier ?? default;
                if (!sel.IsValid)
                    return;
                _IDE.SymbolNavigator.OpenSymbolByIdentifier(driver, new SymbolQueryRequest(sel));
            }

            /// <summary>
            /// After detaching, a full reload is needed because the tree still holds the fixed
            /// set's nodes.
            /// </summary>
            internal void RemoveFixedSet()
            {
                AttachedNamedSymbolSet = null;
				_IncrementalSet.BeginUpdating(false);
            }

            private NamedSymbolNodeSet _AttachedNamedSymbolSet;
            private String _AttachedSetFilter;

            /// <summary>
            /// Attaching copies the set's nodes into a snapshot, replaces the roots and clears the
            /// tree filter; detaching leaves the tree as it is. TextFilter is re-announced because
            /// its getter switches source.
            /// </summary>
            public NamedSymbolNodeSet AttachedNamedSymbolSet
            {
                get => _AttachedNamedSymbolSet;
                set
                {
                    if (value == _AttachedNamedSymbolSet)
                        return;

                    _AttachedNamedSymbolSet = value;
                    FirePropertyChanged(nameof(AttachedNamedSymbolSet));
                    FirePropertyChanged(nameof(RemoveFixedSetText));
                    if (value != null)
                    {
                        FallbackText = null;
                        var snapshot = new SymbolNodeSnapshot(value.Nodes);
                        using (Tree.SuppressUpdateNotifications())
                        {
                            Tree.Roots.Clear();
                            Tree.Roots.AddRange(snapshot.Nodes);
                            Tree.Filter.Filter = null;
                        }
                    }

                    FirePropertyChanged(nameof(TextFilter));
                }
            }

            /// <summary>
            /// Null when no set is attached; otherwise a label naming the attached set.
            /// </summary>
            public string RemoveFixedSetText => _AttachedNamedSymbolSet != null
                ? $"Remove filter for '{_AttachedNamedSymbolSet?.Name}'"
                : null;

            /// <summary>
            /// With a fixed set attached the text filters the existing tree locally and is kept in
            /// _AttachedSetFilter; otherwise it goes to the incremental set, which starts a new
            /// lookup. Change is announced before and after the assignment.
            /// </summary>
            public string TextFilter
            {
                get => _AttachedNamedSymbolSet != null
                    ? _AttachedSetFilter
                    : _IncrementalSet.TextFilter;
                set
                {
                    FirePropertyChanged(nameof(TextFilter));
                    if (_AttachedNamedSymbolSet != null)
                        Tree.Filter.Filter = _AttachedSetFilter = value;
                    else
                        _IncrementalSet.TextFilter = value;
                    FirePropertyChanged(nameof(TextFilter));
                }
            }

            /// <summary>
            /// Null when the navigator has no active global operation.
            /// </summary>
            public ProgressStatus IndexingStatus => _IDE.SymbolNavigator.ActiveGlobalOperation?.Status;

            public void CancelIndexing()
            {
                _IDE.SymbolNavigator.ActiveGlobalOperation?.Cancel(0);
            }

            private void UpdateStatus()
            {
                FirePropertyChanged(nameof(IndexingStatus));
            }

            /// <summary>
            /// Switches to the active workspace project's language only when it is known and
            /// differs from the current one; switching starts a new lookup.
            /// </summary>
            public void OnShownViaCommand()
            {
                if (((_IDE.VsaProjectsManager.ActiveWorkspace as ITwoLevelProject)?.ProjectTree as ProjectTreeNodeWithCodeModel)?.Project is IIndexingDriver id &&
                    ActiveLanguageContext?.Record.LanguageID != id.LanguageID && _KnownLanguages.TryGetValue(id.LanguageID, out var ctx)
                    )
                    SetActiveLanguageContext(ctx, true);
            }
        }
    }
}
