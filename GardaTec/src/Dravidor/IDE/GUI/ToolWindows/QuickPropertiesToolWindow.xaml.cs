/*
 * Shows the quick settings of whatever is selected in the workspace file tree as a tree of setting
 * nodes. The model listens to the file tree's PropertyChanged only while the control is visible.
 * It rebuilds SettingTree when the window becomes visible and on each SelectedNode change. The
 * nodes come from the selected item's parent when that parent is an INodeProvider. A hint text is
 * exposed when there is nothing to show, and Dispose releases the visibility monitor.
 */
using Dravidor.IDE.GUI.VirtualDocuments.Controls;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Dravidor.Core.Tools;
using DravidorDevTools.SymbolIndexes;
using System.Windows.Controls.Primitives;
using DravidorDevTools.Tools;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Xml.Schema;
using System.Windows.Media.TextFormatting;
using Dravidor.IDE.GUI;
using Dravidor.IDE.Interfaces.GUI;
using System;
namespace Dravidor.IDE.GUI.ToolWindows
{
	/// <summary>
	/// Quick access configuration properties toolwindow
	/// </summary>
	public partial class QuickPropertiesToolWindow : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
	{
		public QuickPropertiesToolWindow(ToolWindowDescriptor IDE)
		{
			Model = new ModelImpl(IDE, this);
			InitializeComponent();
		}
		
		// Model accessor.
		public ModelImpl Model
		{
			get;
		}
		
		public partial class ModelImpl : ToolWindowPanel
		{
			string _NoPropertiesHint;
			readonly ProjectFileTreeModel _FileTree;
			IDisposable _Monitor;

			public ModelImpl(ToolWindowDescriptor site, QuickPropertiesToolWindow control)
				: base(site, site.ResolveNode("QuickProperties"), control, "Quick Properties", ToolWindowIcons.QuickProperties)
			{
				SettingTree = new ObservableTree<SettingNode.NodeBase>(true);
				_FileTree = site.Ide.core.workspace.ViewManager;
				// Subscribing only while visible keeps a hidden window idle, and calling
				// ApplySelectedNode on show catches up with selection changes missed meanwhile.
				_Monitor = control.MonitorVisibility(isVisible =>
				{
					if (isVisible)
					{
						_FileTree.PropertyChanged += HandleFileTreePropertyChanged;
						ApplySelectedNode();
					}
					else
						_FileTree.PropertyChanged -= HandleFileTreePropertyChanged;
				});
			}

			void HandleFileTreePropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				// Only a change of the selected node matters; other file tree properties are
				// ignored.
				if (e.PropertyName == "SelectedNode")
					ApplySelectedNode();
			}
			void ApplySelectedNode()
			{
				// Follows the selected node to its model and on to that container's Parent; a null
				// at any step leaves no provider and empties the tree.
				var SelectedNode = (_FileTree.SelectedNode?.Model as IEditorContainer)?.Parent;
				var HasSettings = false;
				SettingNode.NodeBase[] Nodes = null;
				if (SelectedNode is INodeProvider stn)
					Nodes = stn.GetNodes();
				if (Nodes != null)
				{
					using(SettingTree.DeferUpdates(false))
					{
						SettingTree.Nodes.Clear();
						foreach (var n in Nodes)
							SettingTree.Nodes.Add(n);
						// A provider that returns an empty array still ends with the hint shown.
						HasSettings = SettingTree.Nodes.Count > 0;
					}
				}
				else
					SettingTree.Nodes.Clear();
				// For example, three nodes give a null hint, while no provider or zero nodes give
				// "No Quick Properties available".
				NoPropertiesHint = HasSettings ? null : "No Quick Properties available";
			}
			public override void Dispose()
			{
				// The monitor is released before base disposal and the field is set to null.
				DisposeHelper.Dispose(ref _Monitor);
				base.Dispose();
			}
			
			// SettingTree accessor.
			public ObservableTree<SettingNode.NodeBase> SettingTree
			{
				get;
			}
			
			// NoPropertiesHint accessor.
			public string NoPropertiesHint
			{
				get => _NoPropertiesHint;
				private set
				{
					_NoPropertiesHint = value;
					OnPropertyChanged(nameof(NoPropertiesHint));
				}
			}
		}
	}
}
