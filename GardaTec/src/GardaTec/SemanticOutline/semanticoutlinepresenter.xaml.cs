/*
 * A WPF control that shows a semantic outline as a filterable tree and sends double-clicks and
 * menu commands to the selected node. Setting the Outline dependency property reaches
 * Model.AttachNewOutline. That call unhooks the previous outline, hooks the new one, points the
 * filter at its preferences and refills Tree. Selection is mirrored both ways between Tree and the
 * outline. Each side passes itself as origin and ignores events that it raised itself, so a
 * selection is not echoed back and forth. ChangedItemsFilter chooses a visibility result for each
 * node from its diff state and the saved preference.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Dravidor.Core.Tools;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Tools;

namespace GardaTec.SemanticOutline
{
	///<summary>Interaction logic for SemanticOutlinePresenter.xaml</summary>
	public partial class SemanticOutlinePresenter : UserControl, IHostServiceProvider
	{
		public SemanticOutlinePresenter()
		{
			// Model is assigned before InitializeComponent, so anything the XAML reads from Model
			// while loading already finds an instance.
			Model = new ModelImpl();
			InitializeComponent();
			// Exceptions from the handlers below go to this reporter, and
			// IHostServiceProvider.GetErrorReporter hands out its reporter.
			_Service = new ErrorReporter3(this);
		}

		static SemanticOutlinePresenter()
		{
			// Both properties start as null with no flags, and changes to Outline arrive in
			// OnPropertyChanged below.
			FilterTipProperty = DependencyPropertyBuilder<string>.Register<SemanticOutlinePresenter>("FilterTip", null, PropertyFlags.None);
			OutlineProperty = DependencyPropertyBuilder<SemanticOutline2>.Register<SemanticOutlinePresenter>("Outline", null, PropertyFlags.None);
		}

		public string FilterTip
		{
			get { return FilterTipProperty.GetValue(this); }
			set { FilterTipProperty.SetValue(this, value); }
		}

		public SemanticOutline2 Outline
		{
			get { return OutlineProperty.GetValue(this); }
			set { OutlineProperty.SetValue(this, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Clearing Outline passes null, which unhooks the old outline and leaves the tree with
			// no outline attached.
			if (e.Property == OutlineProperty)
				Model.AttachNewOutline(e.NewValue as SemanticOutline2);
		}

		public ModelImpl Model { get; }

		ErrorReporter2 IHostServiceProvider.GetErrorReporter() => _Service.GetReporter();

		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// Does nothing when no item is selected, and failures are reported instead of
				// escaping the event handler.
				Model.Tree.GetSelectedItem()?.GoToLocation();
			}
			catch (Exception ex)
			{
				_Service?.ReportException(ex);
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
				_Service?.ReportException(ex);
			}
		}

		private void ApproveChanges_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Approve and revert differ only in the argument passed to CompleteChanges, false
				// here and true in RevertChanges_Click.
				Model.Tree.GetSelectedItem()?.CompleteChanges(false);
			}
			catch (Exception ex)
			{
				_Service?.ReportException(ex);
			}
		}

		private void RevertChanges_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Tree.GetSelectedItem()?.CompleteChanges(true);
			}
			catch (Exception ex)
			{
				_Service?.ReportException(ex);
			}
		}
		private void TreeListBox_LocateDraggedItem(object sender, DragLocateEventArgs e)
		{
			// A located item is set only for a presentable node that has an inner node while an
			// outline is attached, and only when LocateNode finds a range.
			if (e.DraggedItem is DravidorDevTools.Parsing.SemanticOutline.PresentableSemanticOutlineNode node && node.InnerNode != null && Outline != null)
			{
				var range = Outline.LocateNode(node.InnerNode);
				if (range != null)
					e.SetLocatedItem(new CachedOutlineProvider(range));
			}
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl, IOutlineHost, ISelectionContext, IOutlineSelectionSource
		{
			public ObservableTree<PresentableSemanticOutlineNode> Tree { get; }
			public ModelImpl()
			{
				Tree = new ObservableTree<PresentableSemanticOutlineNode>(true);
				_ChangedItemsFilter = new ChangedItemsFilter();
				// The filter is added once for the model's lifetime, and AttachNewOutline only
				// swaps the preferences it reads.
				Tree.AddFilter(_ChangedItemsFilter);
				Tree.SelectionChanged += Tree_SelectionChanged;
			}

			private void Tree_SelectionChanged(object sender, SelectionChangedArgs<PresentableSemanticOutlineNode, ISelectionContext> e)
			{
				// Outline_SelectionChanged selects in Tree with this as origin, and this check
				// keeps that selection from being sent back to the outline.
				if (e.Origin != this && _Outline != null)
					_Outline.SelectNode(e.New, this);
			}

			public bool ShowChangedNodesOnly
			{
				get => _ChangedItemsFilter.ShowChangedNodesOnly;
				set
				{
					_ChangedItemsFilter.ShowChangedNodesOnly = value;
					OnPropertyChanged();
				}
			}

			/// <summary>
			/// Comparing with true makes a missing outline count as no changes.
			/// </summary>
			public bool HasChanges => _Outline?.HasChanges() == true;

			public string NodeNameForBulkCompletion 
			{
				get
				{
					// Null when there is no outline or no pending change, and otherwise the name
					// of the bulk-completion node, which can itself be null.
					if(_Outline?.GetPendingChange() == null)
						return null;
					return _Outline?.GetNodeForBulkCompletion()?.Name;
				}
			}

			public void AttachNewOutline(SemanticOutline2 outline)
			{
				// Preferences are attached before the notification, so bindings read the new
				// outline's setting, or false when it has none.
				_ChangedItemsFilter.AttachPreferences(outline?.Preferences);
				OnPropertyChanged(nameof(ShowChangedNodesOnly));

				// The old outline gets SetHost(null) and loses the subscription before it is
				// replaced, so it can no longer call back into this model.
				if (_Outline != null)
				{
					_Outline.SetHost(null);
					_Outline.UnsubscribeSelectionChanged(Outline_SelectionChanged);
				}
				_Outline = outline;
                if (_Outline != null)
				{
                    _Outline.SetHost(this);
					_Outline.SubscribeSelectionChanged(Outline_SelectionChanged);
                }
                Tree.Nodes.SetRange(outline?.Nodes ?? new PresentableSemanticOutlineNode[0]);
				// Refreshes HasChanges and replaces the tree's nodes with GetRootNodes of the
				// attached outline.
				OnNodesChanged();
			}

			private void Outline_SelectionChanged(object sender, SelectionChangedArgs<PresentableSemanticOutlineNode, IOutlineSelectionSource> e)
			{
				if (e.Origin != this)
					Tree.Select(e.New, this);
			}

			public void OnNodesChanged()
			{
				using (Tree.DeferUpdates(false))
				{
					OnPropertyChanged(nameof(HasChanges));
					// The filter's copy of HasChanges is updated before the nodes are re-added.
					_ChangedItemsFilter.HasChanges = HasChanges;
					Tree.Nodes.Clear();
					if (_Outline != null)
						Tree.Nodes.AddRange(_Outline.GetRootNodes());
				}
			}

			public IDisposable HoldRowUpdating() => Tree.DeferUpdates(false);

			partial class ChangedItemsFilter : FilterableRoot<PresentableSemanticOutlineNode>
			{
				/// <summary>
				/// True when there are no changes or the preference is off, so with HasChanges
				/// false it is true whatever the preference says.
				/// </summary>
				public bool ShowAllNodes => HasChanges == false || !ShowChangedNodesOnly;
				public bool ShowChangedNodesOnly
				{
					// Reads false when there is no preference store or its Value is null.
					get => _Preferences?.Value?.FilterOutUnchangedItems == true;
					set
					{
						// The write is skipped when there are no preferences or the value is
						// unchanged, so FilterChanged fires only on a real change and the store is
						// marked unsaved first.
						if (_Preferences == null || _Preferences.Value == null || value == _Preferences.Value.FilterOutUnchangedItems)
							return;
						_Preferences.MarkUnsaved().FilterOutUnchangedItems = value;
						FilterChanged?.Invoke(this, EventArgs.Empty);
					}
				}
				public bool HasChanges { get; internal set; }
				#region Implementation of FilterableRoot<PresentableSemanticOutlineNode>
				public event EventHandler FilterChanged;

				public FilterResult ApplyFilterToNode(PresentableSemanticOutlineNode node)
				{
					FilterResult filter;
					// With the preference on, an unchanged node with no changes gives
					// LimitedToFilter. An unchanged node that has changes gives
					// LimitedToOwnerFilter, and a changed node gives NoFilter. The last two also
					// get LimitedToParentFilter when their parent is unchanged.
					if (ShowChangedNodesOnly && node.DiffState == DiffTextKind.Unchanged && node.HasChanges == false)
						filter = FilterResult.FromKind(FilterMatchKind.LimitedToFilter);
					else
					{
						if (node.DiffState == DiffTextKind.Unchanged)
							filter = FilterResult.FromKind(FilterMatchKind.LimitedToOwnerFilter);
						else
							filter = FilterResult.FromKind(FilterMatchKind.NoFilter);

						if (node.Parent?.DiffState == DiffTextKind.Unchanged)
							filter.Flags |= FilterFlags2.LimitedToParentFilter;
					}

					// LimitedToBody is added on every path for nodes whose inner node carries the
					// NodeBody flag.
					if ((node.InnerNode.Flags & DevTreeNodeFlags.NodeBody) != 0)
						filter.Flags |= FilterFlags2.LimitedToBody;
					return filter;
				}

				#endregion

				internal void AttachPreferences(PreferenceStore<SemanticOutlinePreferences> preferences)
				{
					// Only stores the reference, and AttachNewOutline raises the change
					// notification afterwards.
					_Preferences = preferences;
				}
			}
		}
	}
}
