/*
 * Shows a tree model in a DataGrid whose rows are the model's flattened node list. The constructor
 * binds the grid's items and selected row to the Tree property's LinearNodeCollection and
 * SelectedNode. Header sort clicks raise HeaderClicked instead of sorting.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;

namespace Dravidor.GUI.Portable.Controls.Trees
{
	public class GridTreeView : DataGrid
	{
		public static readonly StyledProperty<TreeModel> TreeProperty = PropertyRegistrar<TreeModel>.Register<GridTreeView>(nameof(Tree), null, HighlightFlags.None);

		public bool AutoScrollSelectionIntoView { get; set; } = true;

		public GridTreeView()
		{
			CanUserResizeColumns = true;
			// The paths start from the grid itself, so replacing Tree moves rows and selection to
			// the new model.
			this.SetBinding(ItemsSourceProperty, new Binding(nameof(Tree) + "." + nameof(Tree.LinearNodeCollection)) { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			this.SetBinding(SelectedItemProperty, new Binding(nameof(Tree) + "." + nameof(Tree.SelectedNode)) { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
		}

		protected override void OnColumnSorting(DataGridColumnEventArgs eventArgs)
		{
			base.OnColumnSorting(eventArgs);
			// Marking the event handled stops the grid's own sorting; listeners get the column and
			// its position, e.g. index 2 for the third column.
			eventArgs.Handled = true;
			var columnIndex = Columns.IndexOf(eventArgs.Column);
			HeaderClicked?.Invoke(this, new ColumnEventArgs(eventArgs.Column, columnIndex));
		}

		/// <summary>
		/// Uses the DataGrid theme rather than styles keyed on this subclass.
		/// </summary>
		protected override System.Type StyleKeyOverride => typeof(DataGrid);
		public new event EventHandler<KeyEventArgs> PreviewKeyDown
		{
			// Tunnel routing lets subscribers see key presses before the grid's descendants handle
			// them.
			add => AddHandler(KeyDownEvent, value, Avalonia.Interactivity.RoutingStrategies.Tunnel);
			remove => RemoveHandler(KeyDownEvent, value);
		}

		public event EventHandler<ColumnEventArgs> HeaderClicked;
		public TreeModel Tree
		{
			get => PropertyAccessor.GetPropertyValue<TreeModel>(TreeProperty, this);
			set => PropertyAccessor.SetPropertyValue<TreeModel>(TreeProperty, this, value);
		}
		new BindingExpressionBase SetBinding(AvaloniaProperty property, IBinding binding) => base.Bind(property, binding);
		[Avalonia.Metadata.Content]
		new public System.Collections.ObjectModel.ObservableCollection<DataGridColumn> Columns => base.Columns;
	}
}
