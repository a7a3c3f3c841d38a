/*
 * Presents the workspace file tree with filtering, opening, inline renaming, context menus and
 * per-node toolbar controls. The view model wraps the workspace's ProjectFileTreeModel: when a
 * tree property changes, it takes the selected node's editor-container controls on the UI thread
 * and hands them to the control, which swaps them into the toolbar. It registers a filter that
 * limits the tree to open documents and refreshes it as documents open or close, disables the
 * selected filter and clears the text filter when the workspace is cleared, and registers a rename
 * command whose inline edit the control's text box handlers commit or cancel. After each layout
 * pass, only the nodes then presented are set to listen.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.IDE.Framework.Auxiliary;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Interfaces.ProjectSystem;
using Dravidor.ObjectSystem;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravidor.IDE.GUI.ToolWindows
{

    /// <summary>
    /// Interaction logic for FilesToolWindow.xaml
    /// </summary>
    public partial class FilesToolWindow : UserControl
    {
        /// <summary>
        /// Controls added from the current node's control host, kept so the next
        /// ApplyToolbarControls call can take them out of the toolbar again.
        /// </summary>
        List<Control> _DynamicToolbarControls;

        public FilesToolWindow(ToolWindowDescriptor site)
        {
            _DynamicToolbarControls = new List<Control>();
            Model = new ViewModel(site, this);
            Model.ApplyToolbarControls += Model_ApplyToolbarControls;
            InitializeComponent();
            // The menu is filled each time it opens, for the node selected at that moment.
            treeListBox.ContextMenu = new ContextMenu();
            treeListBox.ContextMenuOpening += (s, e) => Model.RebuildContextMenu(treeListBox.ContextMenu, treeListBox.SelectedItem as OuterFileTreeNode);
        }

        void Model_ApplyToolbarControls(IControlHost2 table)
        {
            // Only controls this window added earlier are removed; other children of the toolbar
            // stay.
            foreach (var ctl in _DynamicToolbarControls)
                toolbar.Children.Remove(ctl);
            _DynamicToolbarControls.Clear();

            // A null host adds nothing, items that are not WPF Controls are skipped, and the list
            // is copied before the toolbar changes.
            foreach (var ctl in table?.Controls.EnsureNotNull().OfType<Control>().ToArray()??new Control[0])
            {
                toolbar.Children.Add(ctl);
                _DynamicToolbarControls.Add(ctl);
            }
        }

        public ViewModel Model { get; }

        private void ListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                Model.OpenSelectedDocument();
            }
            catch (Exception ex)
            {
                ErrorReporter.ShowError(Model, ex);
            }
        }

        private void SynchronizeSelection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.SynchronizeSelection();
            }
            catch (Exception ex)
            {
                ErrorReporter.ShowError(Model, ex);
            }
        }

        private void TreeListBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                // The return value is ignored, so the key event is not marked handled here.
                Model.TryHandleKey(KeyEventConverter.ToKeyInfo(e));
            }
            catch (Exception ex)
            {
                ErrorReporter.ShowError(Model, ex);
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Return commits and Escape cancels the rename on the node the text box is bound
                // to.
                if (e.Key == Key.Return)
                    (((sender as TextBox)?.DataContext) as OuterFileTreeNode)?.EndRename(true);
                else if (e.Key == Key.Escape)
                    (((sender as TextBox)?.DataContext) as OuterFileTreeNode)?.EndRename(false);
            }
            catch (Exception ex)
            {
                ErrorReporter.ShowError(Model, ex);
            }
        }

        /// <summary>
        /// Moving focus away from the rename box cancels the rename.
        /// </summary>
        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => (((sender as TextBox)?.DataContext) as OuterFileTreeNode)?.EndRename(false);

        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box)
            {
                // This handler is removed again in TextBox_Unloaded.
                box.LostKeyboardFocus += TextBox_LostKeyboardFocus;
                PortableSimpleControl.MonitorVisibility(box, isVisible =>
                {
                    // The visibility flag is not read; each notification selects the file name
                    // again.
                    Model.PreselectFileName(box);
                });
            }

        }

        private void TextBox_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box)
            {
                box.LostKeyboardFocus -= TextBox_LostKeyboardFocus;
            }
        }

        private void TreeListBox_LocateDraggedItem(object sender, DragLocateEventArgs e)
        {
            var node = e.DraggedItem as OuterFileTreeNode;
            // Nodes without a model give the drag no path.
            if (node?.Model!=null)
                e.SetPathForDrag(new DocumentOutlineProvider(node.Model.Path));
        }

        private void treeListBox_LayoutPassCompleted(object sender, HyperListBox.LayoutPassCompletedEventArgs e)
        {
            try
            {
                // Any exception is discarded here, so it does not propagate out of the layout
                // pass.
                Model.OnLayoutPassCompleted(e.PresentedItems);
            }
            catch
            {
            }
        }

        public partial class ViewModel : ToolWindowPanel
        {
            readonly MainController _IDE;
            readonly FilesToolWindow _Control;
            readonly SourceSelector.ItemSource _OpenFileFilter;
            IControlHost2 _ToolbarControls;
            /// <summary>
            /// Nodes shown in the last layout pass, compared with the next pass to switch listening
            /// on and off.
            /// </summary>
            HashSet<OuterFileTreeNode> _PresentedItems;

            public ViewModel(ToolWindowDescriptor site, FilesToolWindow control)
                : base(site, site.ResolveNode("Files"), control, "Files", ToolWindowIcons.Files)
            {
                _IDE = site.Ide;
                _Control = control;
                // A cleared workspace gets a new tree; the filters of the old one do not apply.
                _IDE.core.workspace.Cleared += (sender, e) => ResetState();
                _IDE.core.documents.OpenDocumentsChanged += DocumentManager_OpenDocumentsChanged;
                // Tree is the workspace's ViewManager; its property changes drive the toolbar
                // swap.
                Tree.PropertyChanged += FileTree_PropertyChanged;
                ErrorReporter.RegisterCommandTarget(_IDE.core.workspace.SystematicNode, new RenameCommandImpl(this), CommandFlags.None);

                // The list is copied on each read, so a document opened or closed meanwhile does
                // not change it while the tree walks it.
                _OpenFileFilter = new SourceSelector.DelegateItemSource(
                    () => _IDE.core.documents.AllUserVisibleDocuments.Select(d => new DocumentEntry2(d.FullPath, (d as IProjectDocument)?.OwningProject)).ToArray(),
                    "Show open documents only", FileTreeFilterKind.OpenDocuments, 1000);
                Tree.FilterConfig.Register(_OpenFileFilter);
                // The three filter properties are computed from the selected filter and have no
                // change events of their own.
                Tree.FilterConfig.SelectionChanged += () =>
                {
                    OnPropertyChanged(nameof(ApplyAttachedFilter));
                    OnPropertyChanged(nameof(AttachedFilterText));
                    OnPropertyChanged(nameof(AttachedFilterIcon));
                };
            }

            public event Action<IControlHost2> ApplyToolbarControls;

            public ProjectFileTreeModel Tree => _IDE.core.workspace.ViewManager;
            public string FilterTip => "Filter files";
            public StatusOverlayIcons ProgressIcon => StatusOverlayIcons.LoadInProgress;

            private void FileTree_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // When the event is raised on another thread, the update is posted to the
                // control's dispatcher, because WPF toolbar children can only be changed on the
                // thread that owns them.
                if (_Control.Dispatcher.CheckAccess())
                    DoApplyControls();
                else
                    _Control.Dispatcher.BeginInvoke(new Action(DoApplyControls));
            }

            private void DoApplyControls()
            {
                var newControls = (_IDE.core.workspace.ViewManager.SelectedNode?.Model as IEditorContainer)?.Controls;
                // Compared by reference, so a property change that keeps the same host does not
                // rebuild the toolbar.
                if (newControls != _ToolbarControls)
                {
                    ApplyToolbarControls?.Invoke(newControls);
                    _ToolbarControls = newControls;
                }
            }

            public override void OnDockAction(DockPosition action)
            {
                // The dock action is passed to the view manager's selection holder before the base
                // handling runs.
                _IDE.core.workspace.ViewManager.selectionHolder.DockingAction = DockActionExtensions.ToDockActionKind(action);
                base.OnDockAction(action);
            }

            /// <summary>
            /// The window is kept unless wasVisibleBefore is explicitly false; a null value keeps
            /// it.
            /// </summary>
            public override bool ShouldKeepForPerspective(DockPerspective perspective, bool? wasVisibleBefore) => wasVisibleBefore != false;

            public override bool DisposeOnClose => false;

            private void DocumentManager_OpenDocumentsChanged(object sender, EventArgs e)
            {
                // Only the open-documents filter, when it is both selected and enabled, depends on
                // which documents are open, so other filters are not refreshed.
                if (ApplyAttachedFilter == true && _IDE.core.workspace.ViewManager.FilterConfig.Selected == _OpenFileFilter)
                    _IDE.core.workspace.ViewManager.FilterConfig.RaiseItemsChanged();
            }

            private void ResetState()
            {
                // Disabling the selected filter also raises its change notification; the text
                // filter is cleared as well.
                ApplyAttachedFilter = false;
                Tree.TextFilter = null;
            }

            public void OpenSelectedDocument()
            {
                var node = Tree.SelectedNode;
                if (node != null)
                {
                    // A node with the Highlight flag whose editor container validates stops here
                    // and is not opened; otherwise a node with the Regex flag is opened by path,
                    // with its project's parent item.
                    if(node.Model.Flags.HasFlag(SearchFlags.Highlight))
                    {
                        if((node.Model as IEditorContainer)?.Validate() ?? false)
                        {
                            return;
                        }
                    }
                    
                    if(node.Model.Flags.HasFlag(SearchFlags.Regex))
                    {
                        _IDE.OpenDocument2(node.Model.Path, node.Project?.ParentItem, OpenOptions.None);
                    }
                }
            }

            /// <summary>
            /// The menu is filled for the owner of the selected node's model; with no selection,
            /// null is passed.
            /// </summary>
            public void RebuildContextMenu(ContextMenu menu, OuterFileTreeNode selectedNode) => _IDE.PopulateContextMenu2(menu, selectedNode?.Model?.Owner);

            public void SynchronizeSelection()
            {
                // Acts only when the active object is a DocumentPresenter: its path and project go
                // to the view manager's OnDocumentOpened, and then the window is shown.
                if (_IDE.core.activeDocument.Value is DocumentPresenter presenter)
                {
                    _IDE.core.workspace.ViewManager.OnDocumentOpened(presenter.DocumentObject.FullPath, presenter.DocumentObject.OwningProject);
                    Spot?.TryShow(VisibilityMode.Visible);
                }
            }

            public bool TryHandleKey(KeyRoutingInfo.KeyInfo shortcut)
            {
                var menuProvider = Tree.SelectedNode?.Model?.Owner;
                if (menuProvider == null)
                    return false;

                // The scope is opened for this panel and disposed after the single TryExecute; a
                // missing owner, scope or sink returns false.
                using (var sink = ((ISystematicNode)menuProvider.SystematicNode)?.GetScope()?.BeginScope(this))
                    return sink?.TryExecute(shortcut.ToGesture()) ?? false;
            }

            public void PreselectFileName(TextBox box)
            {
                var text = box.Text ?? "";
                // The selection stops before the last dot: "report.final.txt" has its last dot at
                // index 12, so characters 0–11, "report.final", are selected; text with no dot is
                // selected whole.
                var idx = text.LastIndexOf('.');

                // Queued at Loaded priority instead of run at once, so selecting and focusing
                // happen after the work the dispatcher runs at higher priorities.
                box.Dispatcher.BeginInvoke(new Action(() =>
                {
                    box.Select(0, idx < 0 ? text.Length : idx);
                    box.Focus();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            public void OnLayoutPassCompleted(object[] presentedItems)
            {
                var newPresentedItems = presentedItems?.OfType<OuterFileTreeNode>().ToHashSet2(null);

                // This works as a set difference: with {A, B} before and {B, C} now, C starts
                // listening, A stops and B is left alone. A null list counts as empty, so every
                // previous node stops listening.
                foreach (var newItem in newPresentedItems ?? new HashSet<OuterFileTreeNode>())
                    if (_PresentedItems?.Contains(newItem) != true)
                        newItem.SetListening(true);

                foreach (var newItem in _PresentedItems ?? new HashSet<OuterFileTreeNode>())
                    if (newPresentedItems?.Contains(newItem) != true)
                        newItem.SetListening(false);

                _PresentedItems = newPresentedItems;
            }

            public bool ApplyAttachedFilter
            {
                // Reads and writes the enabled state of whichever filter is selected; with none
                // selected, the getter returns false and the setter only raises the notification.
                get => _IDE.core.workspace.ViewManager.FilterConfig.Selected?.IsEnabled ?? false;
                set
                {
                    var filter = _IDE.core.workspace.ViewManager.FilterConfig.Selected;
                    if (filter != null)
                        filter.IsEnabled = value;
                    OnPropertyChanged("ApplyAttachedFilter");
                }
            }

            /// <summary>
            /// Name and Tag of the selected filter, or null when none is selected; their change
            /// notifications come from the SelectionChanged handler set up in the constructor.
            /// </summary>
            public string AttachedFilterText => _IDE.core.workspace.ViewManager.FilterConfig.Selected?.Name;
            public object AttachedFilterIcon => _IDE.core.workspace.ViewManager.FilterConfig.Selected?.Tag;
        }

        public partial class RenameCommandImpl : StructuredEditingTargetBase<IEditablePhysicalItem>, ISystematicCommandTargetWithNewCommands
        {
            ViewModel _Model;

            public RenameCommandImpl(ViewModel model)
            {
                _Model = model;
            }

            [Command("File Tree", "Rename")]
            public void Rename(CommandContext2 shortcut)
            {
                var node = GetObject(shortcut);
                // Rename starts only when the command's target has the same path as the tree's
                // selected node, because BeginRename is called on that node; otherwise nothing
                // happens.
                if (node.CanRename)
                {
                    var path = _Model.Tree.SelectedNode?.Model?.Path;
                    if (path == node.FullPath)
                        _Model.Tree.SelectedNode.BeginRename(node);
                }
            }
        }
    }
}
