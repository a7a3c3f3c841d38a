/*
 * Shows the semantic outline of the active document as a tree for inspection and lets the user
 * jump to an item's location. ModelImpl follows the IDE's active-document slot; on each change it
 * takes the outline from the document's project reference, attaches to that outline's
 * top-level-node events and rebuilds Tree from a fresh snapshot. Each OutlineDiagnosticNode builds
 * its whole subtree in its constructor, so every rebuild creates the full tree, not just the
 * visible levels. Double-click and the Go To item both navigate from the selected node, and an
 * exception from either is shown through ErrorReporter2.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.Core.Tools;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.ObjectSystem;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;

namespace Dravidor.IDE.GUI.ToolWindows.Diagnostics
{
    /// <summary>
    /// Interaction logic for OutlineDiagnosticsToolWindow.xaml
    /// </summary>
    public partial class OutlineDiagnosticsToolWindow : UserControl
    {
        public OutlineDiagnosticsToolWindow(ToolWindowDescriptor site)
        {
            Model = new ModelImpl(site, this);
            InitializeComponent();
        }

        public ModelImpl Model { get; }

        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens when no item is selected, and a failure while navigating is reported
            // instead of escaping the event handler.
            try
            {
                Model.Tree.GetSelectedItem()?.GoToLocation();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ShowError(this, ex);
            }
        }
        
        private void GoToItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.Tree.GetSelectedItem()?.GoToLocation();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ShowError(this, ex);
            }
        }

        public partial class ModelImpl : ToolWindowPanel
        {
            readonly ISelectionSlot<IActivatable> _ActiveDocumentSlot;
            SemanticOutline2 _Outline;

            public ObservableTree<OutlineDiagnosticNode> Tree { get; }

            public ModelImpl(ToolWindowDescriptor site, OutlineDiagnosticsToolWindow control)
                : base(site, site.ResolveNode("OutlineDiagnostics"), control, "Outline Diagnostics", ToolWindowIcons.Diagnostics)
            {
                Tree = new ObservableTree<OutlineDiagnosticNode>(false);
                // The handler is attached here and removed again in Dispose.
                _ActiveDocumentSlot = site.Ide.core.activeDocument;
                _ActiveDocumentSlot.ValueChanged += ActiveDocument_SelectedObjectChanged;
                // Loads the outline of the document already active at creation; without this the
                // tree would stay empty until the next change.
                UpdateOutline(_ActiveDocumentSlot.Value);
            }

            public SemanticOutline2 Outline
            {
                get => _Outline;
                set
                {
                    // The old outline is detached before the field is overwritten, so top-level
                    // node generation is switched off and the handler removed on the outline that
                    // had them.
                    if (_Outline != null)
                    {
                        _Outline.SetGenerateTopLevelNodes(false);
                        _Outline.GetTopLevelNodesChanged().Remove(TopLevelNodesChanged);
                    }

                    _Outline = value;

                    if (_Outline != null)
                    {
                        _Outline.SetGenerateTopLevelNodes(true);
                        _Outline.GetTopLevelNodesChanged().Add(TopLevelNodesChanged, EventPriority.Normal);
                    }

                    // The rebuild runs even when value is null, which leaves the tree empty.
                    UpdateTopLevelNodes();
                    
                    OnPropertyChanged("Outline");
                }
            }
            
            private void TopLevelNodesChanged(SemanticOutline2 sender, OutlineUpdatedArgs args)
            {
                // An event still arriving from an outline that has since been replaced is ignored.
                if(sender != _Outline)
                    return;
                
                UpdateTopLevelNodes();
            }

            private void UpdateTopLevelNodes()
            {
                // One snapshot is taken and handed to every node, so all names, children and
                // locations in the tree come from that same snapshot object.
                var snapshot = Outline?.GetSnapshot();
                using (Tree.DeferUpdates(false))
                {
                    Tree.Nodes.Clear();
                    // The cast takes GetChildren's result as an object array; a null result counts
                    // as no children, so a root without children leaves the tree empty.
                    if (snapshot != null)
                        foreach (var item in (object[])snapshot.GetChildren(snapshot.GetRoot()) ?? Array.Empty<object>())
                            Tree.Nodes.Add(new OutlineDiagnosticNode(this, snapshot, item));
                }
            }

            private void ActiveDocument_SelectedObjectChanged(object sender, ValueChangedEventArgs<IActivatable> activeObject) => UpdateOutline(activeObject.GetNewValue());

            private void UpdateOutline(IActivatable activeDocument)
            {
                // Only a DocumentPresenter whose project reference is an IContextHost yields an
                // outline; any other active object, including null, clears it.
                if (activeDocument is DocumentPresenter doc)
                    Outline = (doc.ProjectReference as IContextHost)?.Context3;
                else
                    Outline = null;
            }

            public override void Dispose()
            {
                // Unhooking first stops further active-document events, then setting Outline to
                // null detaches from the outline and empties the tree.
                _ActiveDocumentSlot.RemoveValueChangedHandler(ActiveDocument_SelectedObjectChanged);
                Outline = null;
                base.Dispose();
            }

            public partial class OutlineDiagnosticNode : TreeNodeBase<OutlineDiagnosticNode>
            {
                ModelImpl _Model;
                object _Node;
                IOutlineTransaction _Snapshot;

                /// <summary>
                /// A null name is shown as "???". Children are created recursively here, each from
                /// the same snapshot, so one constructor call builds the node's entire subtree.
                /// </summary>
                public OutlineDiagnosticNode(ModelImpl model, IOutlineTransaction snapshot, object node) : base(snapshot.GetName(node) ?? "???")
                {
                    _Model = model;
                    _Snapshot = snapshot;
                    _Node = node;

                    foreach (var child in (object[])snapshot.GetChildren(node) ?? Array.Empty<object>())
                        GetChildren().Add(new OutlineDiagnosticNode(model, snapshot, child));
                }

                public void GoToLocation()
                {
                    var location = _Snapshot.GetLocation(_Node);
                    // Locations marked invalid are ignored; valid ones are navigated through the
                    // model's current Outline, not through the snapshot.
                    if(location.Valid)
                        _Model.Outline.Navigate(location);
                }
            }
        }
    }
}
