/*
 * Shows the semantic outline of the active C# document as a tree in a tool window and lets the
 * user jump from a node to its place in the source. The model watches the active-document slot,
 * takes that document's outline, and rebuilds the tree from a fresh snapshot whenever the outline
 * reports changed top-level nodes. Double-click and the menu command both navigate from the
 * selected node, and any exception is reported through the app.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

using Dravidor.IDE.GUI.Models;
using Dravidor.IDE.Interfaces.GUI;

using Dravidor.GUI.Portable.Controls.Specialized;
using DravidorDevTools.Parsing.SemanticOutline;
using Dravidor.Core.Text;

namespace Dravidor.IDE.GUI.ToolWindows.Diagnostics
{
	public partial class OutlineDiagnosticsToolWindow : UserControl
	{
		public OutlineDiagnosticsToolWindow(IServicesObject services)
		{
			Model = new ModelImpl(services, this);

			InitializeComponent();
		}
		public ModelImpl Model { get; }

		private void ListBox_MouseDoubleClick(object aSender, TappedEventArgs aArgs)
		{
			try
			{
				Model.Tree.SelectedItem?.GoToLocation();
			}
			catch (Exception e)
			{
				App.ShowException(this, e);
			}
		}

		private void GoToItem_Click(object? sender, RoutedEventArgs e)
		{
			try
			{
				Model.Tree.SelectedItem?.GoToLocation();
			}
			catch(Exception ex)
			{
				App.ShowException(this, ex);
			}
		}

		public class ModelImpl : SingleInstanceToolController
		{
			ModelProperty<IDocumentInstance> _ActiveDocumentSlot;

			public FixedTreePresenterViewModel<OutlineDiagnosticNode> Tree { get; } = new FixedTreePresenterViewModel<OutlineDiagnosticNode>();

			public ModelImpl(IServicesObject services, object aView)
				: base(services, services.Utils.CreateKey("OutlineDiagnostics"), aView, "Outline Diagnostics", ToolWindowIcons.Diagnostics)
			{
				_ActiveDocumentSlot = services.Properties.ActiveDocument;
				_ActiveDocumentSlot.SelectedObjectChanged += ActiveDocument_SelectedObjectChanged;
				// The change event covers only later switches, so the document already active at
				// construction is loaded here.
				UpdateOutline(_ActiveDocumentSlot.ActualObject);

			}

			SemanticOutline _Outline;
			public SemanticOutline Outline
			{
				get => _Outline;
				// The old outline is unsubscribed and no longer forced to generate before the new
				// one is hooked up, so re-assigning the same outline leaves exactly one handler.
				set
				{
					if (_Outline != null)
					{
						_Outline.ForceGeneration = false;
						_Outline.TopLevelNodes.EventOccurred -= TopLevelNodesChanged;
					}

					_Outline = value;
					if (_Outline != null)
					{
						_Outline.ForceGeneration = true;
						_Outline.TopLevelNodes.EventOccurred += TopLevelNodesChanged;
					}
					UpdateTopLevelNodes();
					NotifySyntheticPropertyUpdate(nameof(Outline));
				}
			}

			private void TopLevelNodesChanged(SemanticOutline sender, SemanticOutline.TopLevelNodesChangedArguments args)
			{
				// Drops late events from an outline that has already been replaced.
				if (sender != _Outline)
					return;

				UpdateTopLevelNodes();
			}

			private void UpdateTopLevelNodes()
			{
				// One snapshot feeds the whole rebuild, so all nodes come from the same view; a
				// null outline leaves the tree empty.
				var snapshot = Outline?.GetSnapshot();
				using(Tree.SuspendUpdates())
				{
					Tree.TopLevelNodes.Clear();

					if (snapshot != null)
						foreach (var node in snapshot.GetChildren(snapshot.Root) ?? Array.Empty<object>())
							Tree.TopLevelNodes.Add(new OutlineDiagnosticNode(this, snapshot, node));
				}
			}

			private void ActiveDocument_SelectedObjectChanged(object sender, Dravidor.Core.Tools.TypedEventArgs<IDocumentInstance> e)
			{
				UpdateOutline(e.NewValue);
			}

			private void UpdateOutline(IDocumentInstance value)
			{
				// Documents without a C# model, or whose model lacks the parser interface, clear
				// the tree.
				if (value is IDocumentInstanceWithCSharpModel csModel)
					Outline = (csModel.Model as ICSharpModelParserInterface)?.Outline;
				else
					Outline = null;
			}

			public override void Dispose()
			{
				_ActiveDocumentSlot.SelectedObjectChanged -= ActiveDocument_SelectedObjectChanged;
				// Going through the setter unsubscribes and turns off forced generation.
				Outline = null;
				base.Dispose();
			}

			public class OutlineDiagnosticNode : FixedTreePresenterNodeViewModel<OutlineDiagnosticNode>
			{
				readonly ModelImpl _Model;
				readonly INodeSnapshot _Snapshot;
				readonly object _Node;

				/// <summary>
				/// Builds the whole subtree eagerly and recursively; a node with no description is
				/// labelled "???".
				/// </summary>
				public OutlineDiagnosticNode(ModelImpl model, INodeSnapshot snapshot, object node) : base(snapshot.DescribeNode(node) ?? "???")
				{
					_Model = model;
					_Snapshot = snapshot;
					_Node = node;
					foreach (var child in snapshot.GetChildren(node) ?? Array.Empty<object>())
						Children.Add(new OutlineDiagnosticNode(model, snapshot, child));
				}

				public void GoToLocation()
				{
					var coords = _Snapshot.GetCoordinatesOfNode(_Node);
					// Nodes without valid coordinates do nothing when chosen.
					if (coords.Valid)
						_Model.Outline.GoToCoordinates(coords);
				}
			}
		}
	}
}
