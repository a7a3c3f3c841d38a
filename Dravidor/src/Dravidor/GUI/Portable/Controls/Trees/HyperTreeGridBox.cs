/*
 * Extends the grid box so its rows come from a TreeModel. The constructor binds the items source
 * and the selected item to the tree's flattened node list and selected node, and reports selection
 * changes back to the tree. Cells of a HyperTreeGridColumn are wrapped in a TreeNodeContentControl
 * that indents content and draws the expander and line pieces. After each items arrangement, one
 * shared overlay collects those wrappers and draws the vertical connecting lines. Double-click and
 * the Add/Subtract keys change the expansion of nodes that have children.
 */
using Avalonia;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using System.Linq;
using System;
using Avalonia.Collections;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.ObjectSystem.Keyboard;

using Dravidor.Core.Tools;
namespace Dravidor.GUI.Portable.Controls.Trees
{
	/// <summary>
	/// Version of HyperGridBox that can be used with deferable nodes (e.g. loadable from Visual Studio project system)
	/// </summary>
	public class HyperTreeGridBox : HyperGridBox
	{
		public static readonly StyledProperty<TreeModel> TreeProperty = PropertyRegistrar<TreeModel>.Register<HyperTreeGridBox>(nameof(Tree), null, HighlightFlags.None);

		readonly TreeGridLinesOverlay _TreeGridLinesOverlay;

		public HyperTreeGridBox()
		{
			// The Self relative source makes both paths read through this control's Tree property,
			// so assigning a new Tree redirects both the items and the selection.
			SetBinding(ItemsSourceProperty, new Binding("Tree.LinearNodeCollection", BindingMode.Default) { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			SetBinding(SelectedItemProperty, new Binding("Tree.SelectedNode", BindingMode.Default) { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			// The overlay is created once and kept in a field, because every cell wrapper and
			// every layout pass must refer to the same instance.
			Children.Add(_TreeGridLinesOverlay = new TreeGridLinesOverlay());
			// The tree is given the whole SelectedItems collection, not only the single item bound
			// to SelectedNode.
			SelectionChanged += (x, y) => Tree?.NotifySelectionChanged(SelectedItems);
		}

		BindingExpressionBase SetBinding(AvaloniaProperty property, IBinding binding) => base.Bind(property, binding);

		public TreeModel Tree
		{
			get => PropertyAccessor.GetPropertyValue<TreeModel>(TreeProperty, this);
			set => PropertyAccessor.SetPropertyValue<TreeModel>(TreeProperty, this, value);
		}

		protected override void OnMouseDown(MouseButtonEventArgs args)
		{
			// Only a double-click on a TreeNode with children flips its expanded state; single
			// clicks and leaf nodes do nothing here.
			if (args.ClickCount == 2 && args.ExtractDataContextFromSource() is TreeNode node)
			{
				if (node.HasChildren)
					((IExpandable)node).SetIsExpandedFromGUIThread(!((IExpandable)node).GetIsExpanded(), ExpandSource.UserInteraction);
			}
		}

		protected override void OnPortableKeyboardEvent(PortableKeyEvent kbe)
		{
			base.OnPortableKeyboardEvent(kbe);
			if (kbe is PortableKeyEvent.KeyPressedEvent kd)
			{
				if (SelectedItem is TreeNode en && en.HasChildren)
				{
					// Add expands and Subtract collapses the selected node, and only then is the
					// event marked handled; the base handler has already run either way.
					if (kd.Code == PortableKeyCode.Add || kd.Code == PortableKeyCode.Subtract)
					{
						((IExpandable)en).SetIsExpandedFromGUIThread((kd.Code == PortableKeyCode.Add), ExpandSource.UserInteraction);
						kbe.SetHandled(true);
					}
				}
			}
		}

		protected override void OnItemsArranged(ItemsArea.LayoutPassSummary summary, double xOffset, ISharedLayoutContext ctx)
		{
			base.OnItemsArranged(summary, xOffset, ctx);
			// Line geometry is rebuilt after the base class has placed the rows, because it reads
			// each row's layout slot.
			_TreeGridLinesOverlay.ProcessLayoutPass(summary, xOffset);
		}

		protected override void ArrangeOverlays(Rect rect, Size size)
		{
			// The overlay is arranged over the full rect and redrawn before the base overlays are
			// arranged.
			_TreeGridLinesOverlay.Arrange(rect);
			_TreeGridLinesOverlay.InvalidateVisual();
			base.ArrangeOverlays(rect, size);
		}

		protected override Control CreateCellPresenter(HyperGridColumn column, object rowItem, out bool supportsLookupThroughContextInput)
		{
			var presenter = base.CreateCellPresenter(column, rowItem, out supportsLookupThroughContextInput);
			var cln = column as HyperTreeGridColumn;
			if (cln == null)
				return presenter;

			// Only expandable row items in a tree column get the wrapper; every other cell keeps
			// the base presenter unchanged.
			if (!(rowItem is IExpandable node))
				return presenter;

			return new HyperTreeListBox.TreeNodeContentControl(_TreeGridLinesOverlay, node, presenter);
		}

		class TreeGridLinesOverlay : HyperTreeListBox.TreeGridLinesOverlay
		{
			protected override HyperTreeListBox.TreeNodeContentControl ExtractInnerPresenter(HyperGridBoxItem it)
			{
				// In a grid row the wrapper may be the row content itself or sit among the cells
				// of a panel, so both places are checked.
				if (it.Content is HyperTreeListBox.TreeNodeContentControl contentControl)
					return contentControl;
				return ExtractTreeNodeContentControl(it);
			}
		}
	}
}
