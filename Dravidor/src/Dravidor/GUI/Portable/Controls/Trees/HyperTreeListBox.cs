/*
 * Shows a TreeModel as a flat list whose expandable items are wrapped in TreeNodeContentControl.
 * That wrapper indents each node by depth, draws its expander and short line pieces, and toggles
 * expansion on a left click inside the expander. After every items arrangement,
 * TreeGridLinesOverlay walks the presented rows from top to bottom and feeds each row's computed
 * layout into one LineSegmentBuilder per depth, which merges consecutive pieces into dotted
 * vertical lines. The overlay keeps the result and invalidates only when the lines or the
 * horizontal offset change. It then draws them translated relative to the first visible wrapper.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using System.Linq;
using System;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Abstractions;
using Avalonia.Input;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem.Keyboard;
using TreeMarginElementKind = TreeHierarchyItemLayout.TreeMarginElementKind;

namespace Dravidor.GUI.Portable.Controls.Trees
{
	/// <summary>
	/// Version of HyperListBox that can be used with deferable nodes (e.g. loadable from Visual Studio project system)
	/// </summary>
	public class HyperTreeListBox : HyperListBox
	{
		public static readonly StyledProperty<TreeModel> TreeProperty = PropertyRegistrar<TreeModel>.Register<HyperTreeListBox>(nameof(Tree), null, HighlightFlags.None);

		readonly TreeGridLinesOverlay _TreeGridLinesOverlay;

		public TreeModel Tree
		{
			get => PropertyAccessor.GetPropertyValue<TreeModel>(TreeProperty, this);
			set => PropertyAccessor.SetPropertyValue<TreeModel>(TreeProperty, this, value);
		}

		BindingExpressionBase SetBinding(AvaloniaProperty property, IBinding binding) => base.Bind(property, binding);

		[Content]
		public new IDataTemplate ItemTemplate { get => base.ItemTemplate; set => base.ItemTemplate = value; }

		public HyperTreeListBox()
		{
			SetBinding(ItemsSourceProperty, new Binding("Tree.LinearNodeCollection", BindingMode.Default) { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			SetBinding(SelectedItemProperty, new Binding("Tree.SelectedNode", BindingMode.Default) { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			Children.Add(_TreeGridLinesOverlay = new TreeGridLinesOverlay());
			// Selection changes are pushed to the tree with all selected items, not just the
			// single bound SelectedNode.
			SelectionChanged += (x, y) => Tree?.NotifySelectionChanged(SelectedItems);
		}

		internal override IItemContentPresenter CreateItemContentPresenter(IDataTemplate dt, object item)
		{
			// Non-expandable items use the base presenter; expandable ones get a ContentPresenter
			// with the same template inside the tree wrapper.
			if (!(item is IExpandable node))
				return base.CreateItemContentPresenter(dt, item);

			return new TreeNodeContentControl(_TreeGridLinesOverlay, node,
				new ContentPresenter
				{
					ContentTemplate = dt,
					Content = node,
				}
			);
		}

		protected override void OnItemsArranged(ItemsArea.LayoutPassSummary summary, double xOffset, ISharedLayoutContext ctx)
		{
			base.OnItemsArranged(summary, xOffset, ctx);
			_TreeGridLinesOverlay.ProcessLayoutPass(summary, xOffset);
		}

		protected override void ArrangeOverlays(Rect rect, Size size)
		{
			_TreeGridLinesOverlay.Arrange(rect);
			_TreeGridLinesOverlay.InvalidateVisual();
			base.ArrangeOverlays(rect, size);
		}

		protected override void OnMouseDown(MouseButtonEventArgs args)
		{
			if (args.ClickCount == 2 && args.ExtractDataContextFromSource() is TreeNode node)
			{
				// A double-click on a TreeNode with children toggles it; leaf nodes and single
				// clicks are left alone.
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
					// Add expands and Subtract collapses the selected node with children, and only
					// then is the key marked handled.
					if (kd.Code == PortableKeyCode.Add || kd.Code == PortableKeyCode.Subtract)
					{
						((IExpandable)en).SetIsExpandedFromGUIThread((kd.Code == PortableKeyCode.Add), ExpandSource.UserInteraction);
						kbe.SetHandled(true);
					}
				}
			}
		}

		public class TreeGridLinesOverlay : PortableSimpleControl
		{
			private const int MarginBetweenItemAndFirstChildLine = 4;

			public TreeGridLinesOverlay()
			{
				// Hit testing is off so pointer input reaches the rows and expander buttons
				// underneath.
				IsHitTestVisible = false;
				
				//When users select context that is wider than the viewport, it crosses the top-right button.
				//A better way would be to clip it by button boundaries only.
				ClipToBounds = true;
			}

			/// <summary>
			/// One vertical line at X from YStart to YEnd, with Y in the rows' layout-slot space;
			/// OnRender shifts it into overlay space.
			/// </summary>
			readonly struct ComputedGridLine
			{
				public readonly double X;
				public readonly double YStart;
				public readonly double YEnd;

				public ComputedGridLine(double x, double yStart, double yEnd)
				{
					X = x; YStart = yStart; YEnd = yEnd;
				}

				/// <summary>
				/// Uses exact floating-point comparison of all three values to tell whether a
				/// layout pass produced the same lines as the stored ones.
				/// </summary>
				public bool MatchesLine(ComputedGridLine other)
				{
					if (X != other.X)
						return false;
					if (YStart != other.YStart)
						return false;
					if (YEnd != other.YEnd)
						return false;
					return true;
				}

				public override string ToString() => $"X = {X}, Y={YStart}..{YEnd}";
			}

			/// <summary>
			/// The lines and horizontal offset from the last pass that changed anything; comparing
			/// xOffset forces a redraw when only horizontal scrolling changed.
			/// </summary>
			ComputedGridLine[] _ComputedLines;
			double _LastXOffset;

			/// <summary>
			/// The first presented wrapper and its row item; OnRender uses them to map slot
			/// coordinates to overlay coordinates.
			/// </summary>
			TreeNodeContentControl _FirstWrapper;
			HyperGridBoxItem _FirstPresenter;

			protected override void OnRender(DrawingContext context)
			{
				// Nothing is drawn until a foreground brush has produced a pen and a layout pass
				// has found at least one wrapper.
				if (_ComputedLines == null || GridPen == null)
					return;
				if (_FirstPresenter == null || _FirstWrapper == null)
					return;
				// If the first wrapper sits at (20, 5) in this overlay and its row's slot top is
				// 100, YOffset is -95, so a line from Y 130 to 160 is drawn from 35 to 65 at its X
				// plus 20; a failed translation falls back to (0, 0).
				var translator = new CoordinateTranslator(AvaloniaExtensions.TranslatePointTo(_FirstWrapper, new Point(), this).GetValueOrDefault(), _FirstPresenter);
				foreach (var line in _ComputedLines)
				{
					context.DrawLine(GridPen, line.X + translator.XOffset, line.YStart + translator.YOffset, line.YEnd + translator.YOffset, true);
				}
			}

			public Pen GridPen { get; private set; }

			protected override void OnPropertyChanged(PortablePropertyChangedArgs args)
			{
				base.OnPropertyChanged(args);
				// Each foreground change rebuilds the pen as a 1-unit dotted line (1 on, 1 off); a
				// value that is not a Brush keeps the previous pen.
				if (args.IsPropertyMatch(TemplatedControl.ForegroundProperty))
				{
					if (args.NewValue is Brush br)
						GridPen = new Pen(br, 1) { DashStyle = new DashStyle(new double[] { 1, 1 }, 0) };
				}
			}

			/// <summary>The tree node presenter among the cells of a grid row.</summary>
			protected static TreeNodeContentControl ExtractTreeNodeContentControl(HyperGridBoxItem it)
				=> (it.Content as Panel)?.Children.OfType<TreeNodeContentControl>().FirstOrDefault();

			/// <summary>
			/// In a list the wrapper is the item's content itself; the grid version overrides this
			/// to also search row panels.
			/// </summary>
			protected virtual TreeNodeContentControl ExtractInnerPresenter(HyperGridBoxItem it)
			{
				return it.Content as TreeNodeContentControl;
			}

			internal void ProcessLayoutPass(ItemsArea.LayoutPassSummary summary, double xOffset)
			{
				//We are interested only in those lines that intersect with the visible area.
				//That means we always have to start with the first TreeExpanderWrapper (could be the node itself if it's visible at the top), 
				//process all the currently tracked vertical lines, and collect any new lines until we exceed for rhe bottom of the visible area.

				var presenters = new List<TreeNodeContentControl>();
				// The first walk finds the deepest depth among presented rows, so there is one
				// builder for each depth from 0 to maxDepth, and it records the first wrapper.
				var maxDepth = -1;
				_FirstPresenter = null;
				_FirstWrapper = null;
				foreach (var it in summary.PresentedItems)
				{
					var presenter = ExtractInnerPresenter(it);
					if (presenter != null)
					{
						if (presenters.Count == 0)
						{
							_FirstWrapper = presenter;
							_FirstPresenter = it;
						}

						presenters.Add(presenter);
						if (presenter.ComputedLayout.TreeDepth > maxDepth)
							maxDepth = presenter.ComputedLayout.TreeDepth;
					}
				}
				// With no wrappers the stored lines stay as they were, but the first-wrapper
				// fields are now null, so OnRender draws nothing.
				if (presenters.Count == 0)
					return;

				var depth = maxDepth + 1;

				List<ComputedGridLine> pendingLines = new List<ComputedGridLine>();
				// All builders append to the shared pendingLines, so finished lines from every
				// depth end up in one list in the order they close.
				var builders = Enumerable.Range(0, depth).ArraySelect(c => new LineSegmentBuilder(c, pendingLines));
				// Tracks the bottom of the previous wrapper row so a line can start in the gap
				// above its first row; it is 0 before the first row.
				double previousBottom = 0;
				foreach (var it in summary.PresentedItems)
				{
					var presenter = ExtractInnerPresenter(it);
					if (presenter != null)
					{
						var top = it.LayoutSlot.Top;
						var height = KeyEventHooks.GetHeight(presenter);

						var computed = presenter.ComputedLayout;

						// The row's own depth receives its margin kind, while depths listed in the
						// mask or in ExtraLineCoordinates receive a straight piece that only
						// continues a line.
						builders.TryGet(computed.TreeDepth)?.ProcessItem(top, height, previousBottom, computed.Kind, computed.HasInboundLine);

						// Only bits 0 to 62 are tested; for example, mask 5 (bits 0 and 2) sends
						// straight pieces to depths 0 and 2.
						for (int i = 0; i < 63; i++)
						{
							if ((computed.CurrentDepthMask & (1L << i)) != 0)
								builders.TryGet(i)?.ProcessItem(top, height, previousBottom, TreeMarginElementKind.StraightLine, false);
						}

						if (computed.ExtraLineCoordinates != null)
							foreach (var extraDepth in computed.ExtraLineCoordinates)
								builders.TryGet(extraDepth)?.ProcessItem(top, height, previousBottom, TreeMarginElementKind.StraightLine, false);
						previousBottom = top + height;
					}
				}

				// Complete closes any line still open after the last row.
				foreach (var segment in builders)
				{
					segment.Complete();
				}

				//Current node wrappers are recreated on every layout pass due to limited virtualtiztion in ItemsControl. 
				//That means that we'll end up invalidating visuals all the time without a need
				if (_ComputedLines == null || 
					!_ComputedLines.SequenceEqual(pendingLines, (me, z) => me.MatchesLine(z)) ||
					_LastXOffset != xOffset)
				{
					// The array is replaced and a redraw is requested only when the line set or
					// xOffset differs from the stored pass.
					_ComputedLines = pendingLines.ToArray();
					_LastXOffset = xOffset;
					InvalidateVisual();
				}
			}

			/// <summary>
			/// This one accumulates up to adjacent segments and outputs a single line (if there is at least one segment).
			/// The line X is set when creating the processing, and expected to be constant.
			/// The line length is computed incrementally with ProcessItem, such that Complete will only create the actual line if there is at least one non-empty way.
			/// </summary>
			class LineSegmentBuilder
			{
				/// <summary>
				/// _YStart is the top of the currently open line, _LastKnownYEnd is the bottom of
				/// the last row seen, and _LastKind is set to Blank once a line has been closed.
				/// </summary>
				double _X;
				List<ComputedGridLine> _PendingLines;
				double _YStart, _LastKnownYEnd;
				TreeMarginElementKind _LastKind;
				/// <summary>
				/// ButtonSize / 2 is integer division, giving 4.
				/// </summary>
				private const int ButtonSize = 8;

				public LineSegmentBuilder(int depth, List<ComputedGridLine> lastVerticalLines)
				{
					// X is fixed per depth here and never changes afterwards.
					_X = TreeLineRendering.TreeLinesControl.GetLineXForTreeDepth(depth);
					_PendingLines = lastVerticalLines;
				}

				public void ProcessItem(double top, double height, double previousBottom, TreeMarginElementKind kind, bool hasInboundLine)
				{
					// An expander with an inbound line is split into an upper half, which closes
					// the incoming line above the button, and a lower half, which opens a new line
					// below it; without an inbound line it counts as a straight piece.
					if (kind == TreeMarginElementKind.Expander)
					{
						if (hasInboundLine)
						{
							ProcessItem(top, height, previousBottom, TreeMarginElementKind.UpperHalfStanding, hasInboundLine);
							ProcessItem(top, height, previousBottom, TreeMarginElementKind.LowerHalfStanding, hasInboundLine);
						}
						else
							ProcessItem(top, height, previousBottom, TreeMarginElementKind.StraightLine, hasInboundLine);
						return;
					}

					// The row bottom is kept for every non-expander kind, including Blank, so
					// Complete can end an open line there.
					var mid = top + height / 2;
					_LastKnownYEnd = top + height;

					//This chunk will form a new line
					if (_LastKind == TreeMarginElementKind.Blank && kind != TreeMarginElementKind.Blank)
					{
						// A line opened by an upper-half or straight piece starts at the previous
						// row's bottom plus 4 when that lies above this row's top, bridging the
						// gap; for example, a previous bottom of 90 and a top of 100 give a start
						// of 94.
						if (kind == TreeMarginElementKind.UpperHalfStanding || kind == TreeMarginElementKind.StraightLine)
							_YStart = Math.Min(top, previousBottom + ButtonSize / 2);
						else
							_YStart = top;
					}

					//This one will extend an existing pending line
					if (kind == TreeMarginElementKind.LowerHalfStanding)
					{
						// A lower half always restarts the line at the row's middle, or 4 below it
						// when a button sits there, overriding the start chosen above.
						_YStart = hasInboundLine ? mid + ButtonSize / 2 : mid;
						_LastKind = kind;
						return;
					}

					// A straight piece only keeps the line open; its end is set later by the row
					// that closes it or by Complete.
					if (kind == TreeMarginElementKind.StraightLine)
					{
						_LastKind = kind;
						return;
					}

					//This one will terminate an existing line
					if (kind == TreeMarginElementKind.UpperHalfStanding)
					{
						// With top 100 and height 20, mid is 110, so the upper line ends at 105
						// here and the lower half starts at 114, leaving the button area clear.
						var yEnd = hasInboundLine ? mid - ButtonSize / 2 - 1 : mid;
						_PendingLines.Add(new ComputedGridLine(_X, _YStart, yEnd));
						_LastKind = TreeMarginElementKind.Blank;
					}
				}

				public void Complete()
				{
					// A line still open ends at the bottom of the last presented row.
					if (_LastKind == TreeMarginElementKind.LowerHalfStanding || _LastKind == TreeMarginElementKind.StraightLine)
						_PendingLines.Add(new ComputedGridLine(_X, _YStart, _LastKnownYEnd));
				}
			}
			/// <summary>
			/// Converts slot-space coordinates to overlay space, using the first wrapper's position
			/// and its row's slot top.
			/// </summary>
			private struct CoordinateTranslator
			{
				private double _XOffset;
				private double _YOffset, _YBase;

				public double XOffset => _XOffset;
				public double YOffset => _YOffset - _YBase;

				public CoordinateTranslator(Point origin, HyperGridBoxItem outer)
				{
					_XOffset = origin.X;
					_YOffset = origin.Y;
					_YBase = outer.LayoutSlot.Top;
				}
			}
		}

		/// <summary>
		/// Wraps a node's presenter, indents it by the node's depth, and draws that node's expander
		/// and line pieces before the content is rendered.
		/// </summary>
		public class TreeNodeContentControl : ContentControl, IItemContentPresenter
		{
			private readonly TreeGridLinesOverlay _Overlay;
			private readonly IExpandable _Node;
			public TreeNodeContentControl(TreeGridLinesOverlay overlay, IExpandable node, Control available)
			{
				_Overlay = overlay;
				_Node = node;
				_ContentPresenter = available;
				Content = _ContentPresenter;
				// Tabbing skips the wrapper itself.
				IsTabStop = false;
			}

			/// <summary>
			/// Set during arrange from the layout captured at measure and the final size; the
			/// overlay reads it in ProcessLayoutPass, which runs after the items are arranged.
			/// </summary>
			public TreeLineRendering.TreeLinesControl.GridLayout ComputedLayout { get; private set; }

			TreeHierarchyItemLayout _SummaryUsedForLayout;
			int _LeftPadding;
			readonly Control _ContentPresenter;

			protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
			{
				base.OnPropertyChanged(change);
				if (change.Property == TemplatedControl.ForegroundProperty)
				{
					// Clearing the pen makes the next render rebuild it from the new foreground.
					_Pen = null;
				}
			}

			protected override Size MeasureOverride(Size availableSize)
			{
				// The hierarchy layout captured here is reused by arrange, rendering and click
				// handling until the next measure; the left margin reserves the tree margin for
				// this depth.
				_SummaryUsedForLayout = _Node.GetTreeHierarchyLayout(TreeLayoutPass.FirstPass);
				_LeftPadding = TreeLineRendering.TreeLinesControl.GetXOffsetForTreeDepth(_SummaryUsedForLayout.TreeDepth);
				_ContentPresenter.Margin = new Thickness(_LeftPadding, 0, 0, 0);
				return base.MeasureOverride(availableSize);
			}

			protected override Size ArrangeOverride(Size finalSize)
			{
				ComputedLayout = TreeLineRendering.TreeLinesControl.ComputeParentGridLayout(_SummaryUsedForLayout, finalSize);
				return base.ArrangeOverride(finalSize);
			}

			protected override void OnPointerPressed(PointerPressedEventArgs e)
			{
				base.OnPointerPressed(e);
				//Avalonia treats two mouse buttons together as a mouse move so we need to check that ONLY the left one is pressed
				if (e.GetCurrentPoint(null).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
				{
					var point = e.GetPosition(this);
					// The hit test uses the button rectangle from the most recent render; a click
					// inside it is always handled, but it toggles only when the node has children.
					if (_ExpandButtonRect.Contains(point))
					{
						if (_SummaryUsedForLayout.HasChildren)
							_Node.SetIsExpandedFromGUIThread(!_Node.GetIsExpanded(), ExpandSource.UserInteraction);
						e.Handled = true;
					}
				}
			}

			public override void Render(DrawingContext context)
			{
				DoRender(context);
				base.Render(context);
			}
			Pen _Pen;
			private Rect _ExpandButtonRect;

			private void DoRender(DrawingContext context)
			{
				if (_Pen == null)
				{
					_Pen = new Pen(Foreground, 1);
				}
				// The drawing area is the margin width for this depth by the control's height.
				var rects = new Size(TreeLineRendering.TreeLinesControl.GetXOffsetForTreeDepth(ComputedLayout.TreeDepth), KeyEventHooks.GetHeight(this));
				// The returned expander rectangle is kept for OnPointerPressed; the overlay's
				// dotted pen is passed along when an overlay is present.
				_ExpandButtonRect = TreeLineRendering.TreeLinesControl.RenderParentGridElements(context, rects, _SummaryUsedForLayout.HasChildren, _SummaryUsedForLayout.Kind, ComputedLayout.IsExpandButtonUpperHalf, _Pen, _Overlay?.GridPen);
			}

			public void InvalidateIfNeeded()
			{
				// Remeasures and redraws only when the node's current hierarchy layout differs
				// from the one captured at the last measure.
				if (_Node.GetTreeHierarchyLayout(TreeLayoutPass.FirstPass).MatchesLayout(_SummaryUsedForLayout))
					return;

				InvalidateMeasure();
				InvalidateVisual();
			}

			public void PrepareForMeasure()
			{
			}
		}
	}
}
