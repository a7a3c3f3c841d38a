/*
 * Shows recently used workspaces as a tree inside a dockable pseudo-document tab. Each workspace
 * record becomes a root node, newest first, and its files become child nodes ordered the same way.
 * Double-tapping a node calls its Go, which opens that workspace or file through the owning
 * window. The remove action calls RemoveSelf, which takes the node out of the tree and drops its
 * mention from the recent-workspaces list. Exceptions from either action go to the window's
 * UnhandledException signal instead of propagating.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dravidor.IDE.Framework.Auxiliary;
using System;
using Dravidor.IDE.Interfaces.GUI;
using Avalonia;
using System.Linq;
using Dravidor.IDE.GUI.GUILogic.RichEdit;
using System.Xml;
using Avalonia.Controls.Primitives;
using Dravidor.Core.Tools;
using System.IO;
using Avalonia.Input;
using System.Collections.Generic;
using Dravidor.GUI.Portable.Controls.Trees;

namespace Dravidor.IDE.GUI.PseudoDocuments
{
	public partial class RecentWorkspacesControl : UserControl
	{
		private readonly ProjectExplorerWindow _IDE;
		public RecentWorkspacesControl(ProjectExplorerWindow ide)
		{
			_IDE = ide;
			// The view model is built before InitializeComponent, so Model is already set when the
			// markup loads.
			Model = new ViewModel(ide, this);
			InitializeComponent();
		}

		public ViewModel Model { get; }

		private void GridTreeView_MouseDoubleClick(object sender, TappedEventArgs e)
		{
			try
			{
				// With no selection nothing happens; otherwise the node's own type decides whether
				// a workspace or a file is opened.
				Model.Tree.SelectedItem?.Go();
			}
			catch(Exception ex)
			{
				_IDE.UnhandledException.Signal(ex);
			}
		}

		private void RemoveFromList_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Tree.SelectedItem?.RemoveSelf();
			}
			catch(Exception ex)
			{
				_IDE.UnhandledException.Signal(ex);
			}
		}

		public class ViewModel : NotifyPropertyChangedImpl, IFullyAttachedPseudoDocument, IPseudoDocument
		{
			private WelcomeControlTheme _Theme;
			public NestingHyperTree<NodeBase> Tree { get; } = new NestingHyperTree<NodeBase>(true);
			private readonly ProjectExplorerWindow _IDE;
			private string _Text = "Recent Workspaces";
			public ViewModel(ProjectExplorerWindow ide, RecentWorkspacesControl control)
			{
				_IDE = ide;
				// Each global theme change replaces Theme, and its setter raises PropertyChanged
				// so anything bound to it updates.
				control.SubscribeOnGlobalThemeChanges<WelcomeControlTheme>(e => Theme = e);
				Control = control;
				// Change notifications stay paused while the roots are added in bulk, and resume
				// when the using block disposes the pause.
				using (Tree.PauseChangeNotifications())
				{
					// Sorting by LastLoadTime in descending order puts the most recently loaded
					// workspace at the top.
					foreach (var a in ide.RecentWorkspacesList.FindRecentWorkspaces().OrderByDescending(p => p.LastLoadTime))
						Tree.Roots.Add(new WorkspaceNode(this, a));
				}
			}

			public WelcomeControlTheme Theme
			{
				get => _Theme;
				private set
				{
					_Theme = value;
					OnPropertyChanged(nameof(Theme));
				}
			}

			public object Control { get; }
			public object Tooltip => _Text;
			public XmlElement GetDefinition(IXmlConfiguration xmlConfig) => null;
			public string TabText => _Text;
			public System.Enum Icon { get; }
			public event Action<IPseudoDocument, string> TabTextChanged;
			public Enum StatusIcon => null;
			public void PopulateContextMenu(ContextMenu menu)
			{
			}

			public string LongNameForTitle => _Text;
			public bool CanClose() => true;
			public void OnDockAction(DockActionEventArgs e)
			{
			}

			public DockSpot Spot { get; set; }

			public abstract class NodeBase : HyperTreeNode<NodeBase>, IFileTreeNode
			{
				public abstract void Go();
				public abstract void RemoveSelf();
				/// <summary>
				/// The node text is the file-name part of the path, and Directory holds the parent
				/// folder.
				/// </summary>
				public NodeBase(string path) : base(FileInformationNode.GetFileName(path))
				{
					Directory = FileInformationNode.GetParentDirectory(path);
				}

				public string LastLoadTime { get; protected set; }
				public string LastSaveTime { get; protected set; }
				public FileTreeIcons Icon { get; protected set; }
				public string Directory { get; protected set; }

				/// <summary>
				/// The default DateTime gives an empty string. A time less than one day before now,
				/// for example 23 hours ago, gives "today". Any other time is passed to the
				/// human-readable formatter.
				/// </summary>
				protected static string FormatTime(DateTime time)
				{
					if (time == default(DateTime))
						return "";
					if (DateTime.Now - time < TimeSpan.FromDays(1))
						return "today";
					return DateTimeHelpers.FormatTimestampForHumans(time);
				}
			}

			public class WorkspaceNode : NodeBase
			{
				private ViewModel _ViewModel;
				public readonly RecentWorkspaceList.WorkspaceRecord Record;
				public WorkspaceNode(ViewModel ide, RecentWorkspaceList.WorkspaceRecord a) : base(a.Path)
				{
					_ViewModel = ide;
					Record = a;
					Icon = FileTreeIcons.Workspace;
					LastLoadTime = FormatTime(Record.LastLoadTime);
					foreach (var f in a.Files.OrderByDescending(m => m.LastLoadTime))
						Children.Add(new FileNode(f, ide, this));
				}

				public override void RemoveSelf()
				{
					_ViewModel.Tree.Roots.Remove(this);
					// Passing null as the file removes the mention of the whole workspace record,
					// not a single file.
					_ViewModel._IDE.RecentWorkspacesList.RemoveMention(Record, null);
				}

				public override void Go()
				{
					// An existing file path opens directly, while an existing directory path opens
					// with the extra flag set to true. If the path is neither, nothing happens.
					if (File.Exists(Record.Path))
						_ViewModel._IDE.OpenSolutionControler.OpenSpecificWorkspace(Record.Path);
					else if (System.IO.Directory.Exists(Record.Path))
						_ViewModel._IDE.OpenSolutionControler.OpenSpecificWorkspace(Record.Path, true);
				}
			}

			public class FileNode : NodeBase
			{
				private RecentWorkspaceList.FileRecord _Record;
				private readonly ViewModel _ViewModel;
				private readonly WorkspaceNode _Workspace;
				public FileNode(RecentWorkspaceList.FileRecord a, ViewModel ide, WorkspaceNode workspace) : base(FileInformationNode.GetFileName(a.Path.FullPath))
				{
					_Record = a;
					_ViewModel = ide;
					this._Workspace = workspace;
					Icon = FileTreeIcons.TextFile;
					LastLoadTime = FormatTime(_Record.LastLoadTime);
					LastSaveTime = FormatTime(_Record.LastSaveTime);
				}

				public override void Go()
				{
					// The file is opened, or brought to the front if it is already open.
					_ViewModel._IDE.OpenGeneralFile(_Record.Path, null, OpenSemantics.OpenOrBringToFront);
				}

				public override void RemoveSelf()
				{
					// Only this file's mention under its parent workspace record is removed from
					// the list, and then the node is detached from that workspace.
					_ViewModel._IDE.RecentWorkspacesList.RemoveMention(_Workspace.Record, _Record);
					_Workspace.Children.Remove(this);
				}
			}
		}
	}
}
