/*
 * An Avalonia user control that shows a semantic outline as a filterable tree and keeps the tree's
 * selection in step with the outline's. Setting Outline passes it to the nested model. The model
 * unhooks the previous outline, hooks the new one and reloads the root nodes. In each direction of
 * selection sync the model passes itself as coordinator, and each handler ignores events carrying
 * that coordinator, so a selection is never echoed back. Gesture, menu and drag handlers act on
 * the selected tree node and pass any exception to the tool window service's error display.
 */
using DravidorDevTools.Parsing.SemanticOutline;
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Avalonia;
using DravidorDevTools.GUI;
using Avalonia.Media;
using Dravidor.Core.Text;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.Specialized;
using Dravidor.GUI.Portable.Controls.Text;
using DravidorDevTools.Tools;

namespace GardaTec.SemanticOutline
{
	public partial class SemanticOutlinePresenter : UserControl, ISemanticOutlineUICoordinator
	{
		public static readonly StyledProperty<string> FilterTipProperty
			= AvaloniaProperty.Register<SemanticOutlinePresenter, string>(nameof(FilterTip));

		public string FilterTip
		{
			get => GetValue(FilterTipProperty);
			set => SetValue(FilterTipProperty, value);
		}

		public static readonly StyledProperty<SemanticOutline.SemanticOutline> OutlineProperty
			= AvaloniaProperty.Register<SemanticOutlinePresenter, SemanticOutline.SemanticOutline>(nameof(Outline));

		public SemanticOutline.SemanticOutline Outline
		{
			get => GetValue(OutlineProperty);
			set => SetValue(OutlineProperty, value);
		}

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Only Outline changes are forwarded to the model; FilterTip is only stored.
			if (e.Property == OutlineProperty)
				Model.AttachNewOutline(e.NewValue as SemanticOutline.SemanticOutline);
		}

		public ModelImpl Model { get; }

		IToolWindowServices ISemanticOutlineUICoordinator.Services => _Service.Services;
		AbstractToolWindowService _Service;

		public SemanticOutlinePresenter()
		{
			Model = new ModelImpl();
			InitializeComponent();
			_Service = new AbstractToolWindowService(this);
		}

		public class ModelImpl : NotifyPropertyChangedImpl, ISemanticOutlineChangeObserver, ISelectionChangeCoordinator, SemanticOutline.SemanticOutline.ISelectionChangedCoordinator
		{
			public NodeHierarchyListBoxModel<PresentableSemanticOutlineNode> Tree { get; } = new NodeHierarchyListBoxModel<PresentableSemanticOutlineNode>(true);

			private readonly ChangedItemsFilter _ChangedItemsFilter = new ChangedItemsFilter();

			public bool ShowChangedNodesOnly
			{
				get => _ChangedItemsFilter.ShowChangedNodesOnly;
				set
				{
					_ChangedItemsFilter.ShowChangedNodesOnly = value;
					OnPropertyChanged(nameof(ShowChangedNodesOnly));
				}
			}

			public bool HasChanges => _Outline?.HasChanges ?? false;

			SemanticOutline.SemanticOutline _Outline;

			public ModelImpl()
			{
				// One filter instance lives as long as the model; attaching a new outline only
				// swaps the preferences it reads.
				Tree.AddFilter(_ChangedItemsFilter);
				Tree.SelectionChanged += Tree_SelectionChanged;
			}

			private void Tree_SelectionChanged(object sender, CoordinatedEventArgs<PresentableSemanticOutlineNode, ISelectionChangeCoordinator> e)
			{
				// Skips selections this model pushed in from the outline, so they are not written
				// back to it.
				if (e.Coordinator != this && _Outline != null)
					_Outline.SetSelection(e.Item, this);
			}

			public void AttachNewOutline(SemanticOutline.SemanticOutline outline)
			{
				// Preferences are switched first so the raised ShowChangedNodesOnly reads the new
				// outline's setting, or false when outline is null.
				_ChangedItemsFilter.AttachPreferences(outline?.Preferences);
				OnPropertyChanged(nameof(ShowChangedNodesOnly));

				if (_Outline != null)
				{
					// The old outline must lose both the observer and the handler, or it would
					// keep driving this model after being replaced.
					_Outline.Observer = null;
					_Outline.SelectionChanged -= Outline_SelectionChanged;
				}

				_Outline = outline;

				if (_Outline != null)
				{
					_Outline.Observer = this;
					_Outline.SelectionChanged += Outline_SelectionChanged;
				}

				Tree.RootNodeInterfaces = outline?.RootNodeInterfaces;
				OnNodesChanged();
			}

			/// <summary>
			/// Null when there is no outline or it has no root interfaces; otherwise the selected
			/// node's name, which may itself be null.
			/// </summary>
			public string NodeNameForBulkCompletion => _Outline?.RootNodeInterfaces == null ? null : _Outline?.SelectedNode?.Name;

			private void Outline_SelectionChanged(object sender, CoordinatedEventArgs<PresentableSemanticOutlineNode, SemanticOutline.SemanticOutline.ISelectionChangedCoordinator> e)
			{
				if (e.Coordinator != this)
					Tree.SetSelection(e.Item, this);
			}

			public void OnNodesChanged()
			{
				// Clearing and refilling happen under one hold, so rows are not updated between
				// the two steps.
				using (Tree.HoldRowUpdating())
				{
					OnPropertyChanged(nameof(HasChanges));
					// The filter's copy of the change flag is refreshed before the new roots are
					// added.
					_ChangedItemsFilter.HasChanges = HasChanges;
					Tree.Items.Clear();
					if (_Outline != null)
						Tree.Items.AddRange(_Outline.GetRootNodes());
				}
			}

			public IDisposable HoldRowUpdating() => Tree.HoldRowUpdating();

			private class ChangedItemsFilter : NodeFilter<PresentableSemanticOutlineNode>
			{
				UserPreferenceObjectProperty<SemanticOutlinePreferences> _Preferences;

				internal void AttachPreferences(UserPreferenceObjectProperty<SemanticOutlinePreferences> preferences) => _Preferences = preferences;
				public event EventHandler FilterChanged;

				/// <summary>
				/// True when the outline has no changes or the changed-only filter is off.
				/// </summary>
				public bool ShowAllNodes => !HasChanges || !ShowChangedNodesOnly;
				public bool ShowChangedNodesOnly
				{
					get => _Preferences?.Value?.FilterOutUnchangedItems == true;
					set
					{
						// Without preferences, or when the value is unchanged, the set is dropped
						// and FilterChanged does not fire, although the model still raises its
						// property change.
						if (_Preferences == null || _Preferences.Value == null || value == _Preferences.Value.FilterOutUnchangedItems)
							return;
						// MarkUnsaved returns the preference object to edit, flagging it for
						// saving.
						_Preferences.MarkUnsaved().FilterOutUnchangedItems = value;
						FilterChanged?.Invoke(this, EventArgs.Empty);
					}
				}

				public bool HasChanges { get; internal set; }


				public NodeFilterResult ApplyFilterToNode(PresentableSemanticOutlineNode node)
				{
					var result = new NodeFilterResult();

					// Hides a node only when it and its descendants are unchanged: with the filter
					// on, an Equal node whose HasChanges is false is hidden, while an Equal node
					// whose HasChanges is true is kept and highlighted.
					if (ShowChangedNodesOnly && node.DiffState == DiffTextKind.Equal && !node.HasChanges)
						result = NodeFilterResult.Hide;
					else
					{
						if (node.DiffState == DiffTextKind.Equal)
							result = NodeFilterResult.Highlight;
						else
							result = NodeFilterResult.Show;

						// A changed or highlighted node under an unchanged parent also gets the
						// subheader flag.
						if (node.Parent?.DiffState == DiffTextKind.Equal)
							result.Flags |= NodeProcessingFlags.HighlightDiffSubheader;
					}

					// Structural nodes get a bold name whichever branch ran, including hidden
					// ones.
					if (node.InnerNode.Flags.HasFlag(SemanticError.Flags.IsStructural))
						result.Flags |= NodeProcessingFlags.BoldName;
					return result;
				}

			}
		}

        private void ListBox_MouseDoubleClick(object sender, TappedEventArgs e)
        {
			try
			{
				// A double tap goes to the source location of the selected node, the same as the
				// GoToItem menu action.
				Model.Tree.SelectedNode?.GoToLocation();
			}
			catch (Exception ex)
			{
				_Service?.ShowErrorMessage(ex);
			}

        }

        private void GoToItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.Tree.SelectedNode?.GoToLocation();
            }
            catch (Exception ex)
            {
                _Service?.ShowErrorMessage(ex);
            }
        }

        private void ApproveChanges_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.Tree.SelectedNode?.CompleteChanges();
            }
            catch (Exception ex)
            {
                _Service?.ShowErrorMessage(ex);
            }
        }

        private void RevertChanges_Click(object sender, RoutedEventArgs e)
        {
            try
            {
				// Passing true turns the completion into a revert; without it the changes are
				// approved.
				Model.Tree.SelectedNode?.CompleteChanges(true);
            }
            catch (Exception ex)
            {
                _Service?.ShowErrorMessage(ex);
            }
        }

        private void TreeListBox_LocateDraggedItem(object sender, DraggableItemEventArgs e)
        {
            if((e.Item is PresentableSemanticOutlineNode node) && (node.InnerNode != null) && (Outline != null))
            {
                // A drag starts only when the outline can map the inner node to an index; a null
                // index leaves the drag unstarted.
                var index = Outline.GetItemIndexForNode(node.InnerNode);
                if(index!=null)
                    e.NotifyDragStarting(new DataObject(index));
            }
        }
    }
}
