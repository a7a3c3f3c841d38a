/*
 * Lists the quick properties of the node selected in the solution file tree. The file-tree handler
 * is attached only while the view is visible and detached when it is hidden. Each time the view
 * becomes visible, the list is rebuilt, because selection changes made while hidden were not seen.
 * A rebuild finds the selected node's system tree node. If that node is an IQuickPropertiesGroup,
 * its items replace SettingTree's nodes. If not, or if it returns null, the list is cleared.
 * NoPropertiesHint is null when at least one item was added and holds a message otherwise.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.IDE.GUI.ExtensionPoints;
using Dravidor.IDE.GUI.ToolWindowFrames;
using Dravidor.IDE.GUI.ToolWindows;
using Dravidor.IDE.Interfaces;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Perspectives;
using GardaTec.Settings;
using DravidorDevTools.Properties;

namespace Dravidor.IDE.GUI.ToolWindows
{
    public partial class QuickPropertiesToolWindow : UserControl
    {
        public QuickPropertiesToolWindow(MainWindowModel mainWindow)
        {
            Model = new ModelImpl(mainWindow, this);
            InitializeComponent();
        }

        public ModelImpl Model { get; }

        public class ModelImpl : ToolWindowModel
        {
            private FileTreeModel _FileTree;
            private IDisposable _Monitor;
            public LogicalTreeNodes<NodeBase> SettingTree { get; } = new LogicalTreeNodes<NodeBase>(true);
            /// <summary>
            /// This initial hint stays in place until the first rebuild, which happens when the
            /// view first becomes visible.
            /// </summary>
            private string _NoPropertiesHint = "Please select an item first";

            public ModelImpl(MainWindowModel mainWindow, QuickPropertiesToolWindow attachedView)
                : base(mainWindow, mainWindow.GetToolWindowFrame("QuickProperties"),
                      attachedView, "Quick Properties", ToolWindowIcons.QuickProperties)
            {
                _FileTree = mainWindow.DockingShellModel.Workspace.SolutionModel.FileTree;
                // The returned handle is kept so that Dispose can stop the visibility monitoring.
                _Monitor = PortableSimpleControl.MonitorVisibility(attachedView, isVisible =>
                {
                    if (isVisible)
                    {
                        _FileTree.PropertyChanged += HandleFileTreePropertyChanged;
                        // Rebuilds at once on becoming visible, to catch selection changes missed
                        // while hidden.
                        ApplySelectedNode();
                    }
                    else
                        _FileTree.PropertyChanged -= HandleFileTreePropertyChanged;
                });
            }

            private void HandleFileTreePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                // Other file-tree property changes are ignored; only a new SelectedNode triggers a
                // rebuild.
                if (e.PropertyName == nameof(_FileTree.SelectedNode))
                    ApplySelectedNode();
            }

            private void ApplySelectedNode()
            {
                // The result is null when nothing is selected, when the node has no Backing, or
                // when the backing is not an IPerspectiveSystemTreeNode. All of these end in a
                // cleared list.
                var props = (_FileTree.SelectedNode?.Backing as IPerspectiveSystemTreeNode)?.SystemTreeNode;
                bool hasProperties = false;

                if (props is IQuickPropertiesGroup group)
                {
                    var items = group.GetQuickProperties();
                    if (items != null)
                    {
                        // Clearing, adding and counting all run inside this
                        // BeginInteractive(false) scope, which is disposed after the count is
                        // read.
                        using (SettingTree.BeginInteractive(false))
                        {
                            SettingTree.Nodes.Clear();
                            foreach (var item in items)
                                SettingTree.Nodes.Add(item);
                            // For example, a group that returns an empty sequence gives a count of
                            // 0, so hasProperties stays false and the hint is shown.
                            hasProperties = SettingTree.Nodes.Count > 0;
                        }
                    }
                    else
                        SettingTree.Nodes.Clear();
                }
                else
                    SettingTree.Nodes.Clear();

                // Null hides the hint while properties are shown; otherwise it explains why the
                // list is empty.
                NoPropertiesHint = hasProperties ? null : "No Quick Properties available";
            }

            public override void Dispose()
            {
                // Disposes the monitor through its ref field before the base model is disposed.
                DisposeHelper.Dispose(ref _Monitor);
				base.Dispose();
			}

            public string NoPropertiesHint
            {
                get { return _NoPropertiesHint; }
                private set
                {
                    _NoPropertiesHint = value;
                    OnPropertyChanged(nameof(NoPropertiesHint));
                }
            }
        }
    }
}
