/*
 * Shows recent workspaces as a dockable tab holding a tree with one node per workspace, newest
 * load first, each with child nodes for its recorded files, also newest load first.
 * RecentWorkspacesControl creates the ViewModel, which fills the ObservableTree and also serves as
 * the tab description (text, tooltip, empty context menu). Double-clicking a row calls the
 * selected node's Go, which opens the workspace or file. The remove command calls RemoveSelf,
 * which drops the row and passes the records to workspace.AddRecentFile. Theme is pushed into the
 * view model by a KeyboardHelper binding on the control.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Auxiliary;
using Dravidor.IDE.Interfaces.GUI;

namespace Dravidor.IDE.GUI.PseudoDocuments
{
    /// <summary>
    /// Interaction logic for RecentWorkspacesControl.xaml
    /// </summary>
    public partial class RecentWorkspacesControl : UserControl
    {
        MainController _IDE;

        public ViewModel Model { get; }

        public RecentWorkspacesControl(MainController _IDE)
        {
            this._IDE = _IDE;
            // The ViewModel receives this control before InitializeComponent runs, binding its
            // theme to it and exposing it as the tab's Control.
            Model = new ViewModel(_IDE, this);
            InitializeComponent();
        }

        public partial class ViewModel : NotifyPropertyChangedImpl, DockableDocument, IDockableTab
        {
            public ObservableTree<NodeBase> Tree { get; }

            internal readonly MainController _IDE;
            readonly string _Text;
            WelcomeControlTheme _Theme;

            public ViewModel(MainController _IDE, RecentWorkspacesControl ctl)
            {
                _Text = "Recent Workspaces";
                var tree = new ObservableTree<NodeBase>(true);
                Tree = tree;
                this._IDE = _IDE;
                KeyboardHelper.Bind<WelcomeControlTheme>(ctl, v => Theme = v);
                Control = ctl;

                // Nodes are added inside a DeferUpdates scope, which ends when the using block
                // disposes it.
                using (Tree.DeferUpdates(false))
                {
                    foreach (var w in _IDE.core.workspace.GetRecentWorkspaces().OrderByDescending(v => v.LastLoadTime))
                        Tree.Nodes.Add(new WorkspaceNode(this, w));
                }
            }

            public WelcomeControlTheme Theme
            {
                get => _Theme;
                private set
                {
                    _Theme = value;
                    OnPropertyChanged("Theme");
                }
            }

            public object Control { get; }

            public object Tooltip => _Text;

            public XmlElement GetDefinition(LayoutNameRegistry registry) => null;

            public string TabText => _Text;

            public Enum Icon { get; }

            public Enum StatusIcon => null;

            public void PopulateContextMenu(ContextMenu menu)
            {
            }

            public string LongNameForTitle => _Text;

            public IToolWindow Spot { get; set; }

            public event ValueChangedHandler<IDockableTab, string> TabTextChanged;

            public bool CanClose() => true;

            public void OnDockAction(DockPosition position)
            {
            }

            public abstract class NodeBase : TreeNodeBase<NodeBase>, IFileTreeNode, IExpandableParent, ICopyableNode
            {
                /// <summary>
                /// The base node takes the file name part of the path as its text, Directory holds
                /// the parent folder, and every node starts collapsed.
                /// </summary>
                public NodeBase(string path, NodeBase parent) : base(FileNameHelper.FileNameFromPath(path))
                {
                    Directory = FileNameHelper.ParentFolderFromPath(path);
                    ParentExpandableNode = parent;
                    SetIsExpandedFromGUIThread(false, ExpandSource.None);
                }

                public string LastLoadTime { get; protected set; }
                public string LastSaveTime { get; protected set; }
                public FileTreeIcons Icon { get; protected set; }
                public string Directory { get; protected set; }

                public string PersistentID => null;

                public IExpandableParent ParentExpandableNode { get; }

                public abstract void Go();
                public abstract void RemoveSelf();

                protected static string FormatTime(DateTime time)
                {
                    // Worked cases: default(DateTime) gives an empty string; a time 5 hours ago
                    // gives TotalDays of about 0.21, so "today"; 30 hours ago gives 1.25 and falls
                    // through to TimeFormatter. A future time yields negative TotalDays and also
                    // shows "today".
                    if (time == default(DateTime))
                        return "";
                    if ((DateTime.Now - time).TotalDays < 1)
                        return "today";
                    return TimeFormatter.FormatDayOfTime(time);
                }
            }

            public partial class WorkspaceNode : NodeBase
            {
                ViewModel _ViewModel;

                public RecentWorkspaceList.WorkspaceRecord Record { get; }

                /// <summary>
                /// Workspace nodes get a null parent, so they sit at the tree root; each file child
                /// is created with this node as its parent, in descending LastLoadTime order.
                /// </summary>
                public WorkspaceNode(ViewModel _ViewModel, RecentWorkspaceList.WorkspaceRecord Record) : base(Record.Path, null)
                {
                    this._ViewModel = _ViewModel;
                    this.Record = Record;
                    Icon = FileTreeIcons.Workspace;
                    LastLoadTime = FormatTime(Record.LastLoadTime);
                    foreach (var f in Record.Files.OrderByDescending(i => i.LastLoadTime))
                        GetChildren().Add(new FileNode(f, _ViewModel, this));
                }

                public override void RemoveSelf()
                {
                    _ViewModel.Tree.Nodes.Remove(this);
                    // The row is removed from the tree first, then the record is passed with a
                    // default FileRecord to AddRecentFile.
                    _ViewModel._IDE.core.workspace.AddRecentFile(Record, default(RecentWorkspaceList.FileRecord));
                }

                public override void Go()
                {
                    // An existing file opens with false as the second argument, an existing
                    // directory with true; if neither exists, nothing happens.
                    if (System.IO.File.Exists(Record.Path))
                        _ViewModel._IDE.ideCommands.OpenSpecificWorkspace(Record.Path, false, false);
                    else if (System.IO.Directory.Exists(Record.Path))
                        _ViewModel._IDE.ideCommands.OpenSpecificWorkspace(Record.Path, true, false);
                }
            }

            public partial class FileNode : NodeBase
            {
                RecentWorkspaceList.FileRecord _Record;
                WorkspaceNode _Workspace;
                ViewModel _ViewModel;

                public FileNode(RecentWorkspaceList.FileRecord Record, ViewModel _ViewModel, WorkspaceNode Workspace) : base(Record.Path.FullPath, Workspace)
                {
                    _Workspace = Workspace;
                    _Record = Record;
                    this._ViewModel = _ViewModel;
                    Icon = FileTreeIcons.TextFile;
                    LastLoadTime = FormatTime(_Record.LastLoadTime);
                    LastSaveTime = FormatTime(_Record.LastSaveTime);
                    // Directory is cleared after the base constructor computed it, so file rows
                    // carry no directory value; only file rows set LastSaveTime.
                    this.Directory = null;
                }

                public override void Go()
                {
                    _ViewModel._IDE.OpenDocument2(_Record.Path, null, OpenOptions.None);
                }

                public override void RemoveSelf()
                {
                    // Unlike the workspace row, the record is passed to AddRecentFile before the
                    // row leaves its workspace's children.
                    _ViewModel._IDE.core.workspace.AddRecentFile(_Workspace.Record, _Record);
                    _Workspace.GetChildren().Remove(this);
                }
            }
        }

        private void GridTreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // With no selection, ?. skips the call; any exception from Go is reported through
                // ReportError rather than escaping the handler.
                Model.Tree.GetSelectedItem()?.Go();
            }
            catch (Exception ex)
            {
                this.ReportError(ex);
            }
        }

        private void RemoveFromList_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.Tree.GetSelectedItem()?.RemoveSelf();
            }
            catch (Exception ex)
            {
                this.ReportError(ex);
            }
        }
    }
}
