/*
 * Lays out and draws the axes of a graph whose height is split into stacked bands, each band with
 * its own vertical value axis, above one shared horizontal axis, and defines the event-argument
 * types that go with it. ArrangeOverride splits the height into equal bands separated by the
 * theme's band spacing. It places each band's grid lines and stores them on the band as its
 * constraints, then places the horizontal axis lines in the remaining width and reports the plot
 * area through ContentMargin. It stores the widest band label width in the graph's Zoom, which
 * OnRender passes back to AxisLayout, so drawing depends on an arrange pass over the same
 * GridView. Both label passes order lines through Zip and replace any label that would overlap an
 * already drawn one with a half-length tick.
 */
using Dravidor.GUI.Portable.Abstractions;
using GardaTec.Graphs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Describes a point on a graph: Position, the GridView it belongs to and an offset, all fixed at
/// construction.
/// </summary>
public class GraphPointEventArgs : EventArgs
{
	public readonly Point Position;
	public readonly GridView Graph;
	public readonly double Offset;

	/// <summary>
	/// The only settable member, so the item found at the point can be attached after the arguments
	/// are created.
	/// </summary>
	public IControlHost HitItem { get; set; }

	public GraphPointEventArgs(Point position, GridView graph, double offset)
	{
		this.Position = position;
		this.Graph = graph;
		this.Offset = offset;
	}
}

/// <summary>
/// Carries the ItemKind that was selected; ButtonType maps legend buttons onto that same value
/// space.
/// </summary>
public class SelectionEventArgs2 : EventArgs
{
	public readonly ItemKind Selected;

	public SelectionEventArgs2(ItemKind selected)
	{
		this.Selected = selected;
	}

	/// <summary>The legend's buttons by what they report: its add button (GraphLegendWrapper) reports ItemKind.None.</summary>
	public static class ButtonType
	{
		public const ItemKind AddNew = ItemKind.None;
	}
}

public class DurationEventArgs : EventArgs
{
	public readonly TimeSpan Duration;

	public DurationEventArgs(TimeSpan duration)
	{
		this.Duration = duration;
	}
}

/// <summary>
/// Draws the axes, grid and band separators for the GridView given to SetGraph, using the current
/// theme; Changed is raised whenever the computed content margin moves.
/// </summary>
class GraphPresenter : FrameworkElement
{
	GraphPresenterTheme _Theme = new GraphPresenterTheme();
	GridView _Data;
	ControlMetrics _Layout;
	bool _ShowDebugBoxes;
	Thickness _Margin;

	private const double _MinimalVerticalLabelSpacing = 3;

	/// <summary>
	/// Created on first access, so the metrics object is only built once per presenter.
	/// </summary>
	public ControlMetrics Layout => _Layout ?? (_Layout = new ControlMetrics(this));

	public event Action Changed;

	public Thickness ContentMargin
	{
		get => _Margin;
		set
		{
			// ArrangeOverride assigns the margin on every pass, so this check keeps Changed from
			// firing when the layout did not actually move.
			if (_Margin == value)
				return;

			_Margin = value;
			Changed?.Invoke();
		}
	}

	public enum LineDirection { Ascending, Descending }
	public enum TextAlignment { Start, Center, End }

	private record struct OrderedGridLine(GridView.PlacedGridLine Line, TextAlignment Alignment, LineDirection Direction);

	/// <summary>
	/// Maps each label's value into a pixel offset along an axis of the given length; when invert
	/// is true, the offset is measured from the far end. It returns null for null labels or for a
	/// zero-width range, which would otherwise divide by zero.
	/// </summary>
	static GridView.PlacedGridLine[] MeasureRangesAndUpdateBoundingRects(List<GridView.AxisLabel> labels, ValueRange range, double length, bool invert)
	{
		if (labels == null)
			return null;

		double span = range.GetEnd() - range.GetStart();
		if (span == 0)
			return null;

		GridView.PlacedGridLine[] result = new GridView.PlacedGridLine[labels.Count];
		for (int i = 0; i < labels.Count; i++)
		{
			// Example: range 0..10, length 200 and a label at 2.5 give 2.5 / 10 * 200 = 50, or 200
			// - 50 = 150 when inverted.
			double offset = (labels[i].Position - range.GetStart()) / span * length;
			if (invert)
				offset = length - offset;
			result[i] = new GridView.PlacedGridLine(labels[i], offset);
		}
		return result;
	}

	/// <summary>
	/// Lines before the middle index are Ascending and the rest are Descending. With 5 lines the
	/// middle is 2, so indices 0 and 1 are Ascending and 2, 3 and 4 are Descending.
	/// </summary>
	static OrderedGridLine MakeOrderedGridLine(GridView.PlacedGridLine[] gridLines, int index, TextAlignment alignment)
	{
		int middle = gridLines.Length / 2;
		return new OrderedGridLine(gridLines[index], alignment, index < middle ? LineDirection.Ascending : LineDirection.Descending);
	}

	/// <summary>
	/// Ensures that the first and the last lines will be printed first, followed by the remaining ones from the outside in
	/// </summary>
	static IEnumerable<OrderedGridLine> Zip(GridView.PlacedGridLine[] gridLines)
	{
		// Emits index 0 centred, then the last index end-aligned, then alternates inward from both
		// sides. Five lines come out as 0, 4, 1, 3, 2, and four lines as 0, 3, 1, 2.
		if (gridLines == null || gridLines.Length == 0)
			yield break;

		int maxCount = gridLines.Length;
		yield return MakeOrderedGridLine(gridLines, 0, TextAlignment.Center);

		if (maxCount > 1)
			yield return MakeOrderedGridLine(gridLines, maxCount - 1, TextAlignment.End);

		for (int left = 1, right = maxCount - 2; left <= right; right--)
		{
			yield return MakeOrderedGridLine(gridLines, left, TextAlignment.Center);
			if (++left > right)
				break;
			yield return MakeOrderedGridLine(gridLines, right, TextAlignment.Center);
		}
	}

	/// <summary>
	/// Minimum pixel gap kept between neighbouring labels on the horizontal axis.
	/// </summary>
	double MinimalPrintedAxisLabelSpacing = 5;

	protected override Size ArrangeOverride(Size finalSize)
	{
		if (_Data == null || _Theme == null)
		{
			ContentMargin = new Thickness();
			return finalSize;
		}
		var calc = new AxisLayout(Layout, _Theme, finalSize.Width, finalSize.Height, 0);
		// The gaps between bands, one fewer than the number of bands, are taken from the height
		// before it is shared out.
		double cornerSpaceHeight = _Theme.BandSpacing * (_Data.Bands.Length - 1);
		double bottomHorizontalAxisSpace = finalSize.Height - calc.FontSize - calc.TotalMargin - cornerSpaceHeight;
		// If the font, margins and band gaps do not fit, the margin is cleared and no band or axis
		// layout is computed.
		if (bottomHorizontalAxisSpace < 0)
		{
			ContentMargin = new Thickness();
			return finalSize;
		}

		double horizontalAxisVerticalStep = calc.FontSize * _Theme.GridSpacingMultiplier;

		double nextVerticalBandTop = 0;
		double lastAxisLabelDepth = 0;
		// Every band gets the same height; the bands are stacked from the top, each advanced by
		// that height plus BandSpacing.
		double verticalBandWidth = (bottomHorizontalAxisSpace / _Data.Bands.Length);
		foreach (var band in _Data.Bands)
		{
			ValueRange currentBand = new ValueRange(nextVerticalBandTop, nextVerticalBandTop + verticalBandWidth);

			int degree;
			var ranges = calc.BuildGridLinesByCount(_Data, band.EffectiveRange, verticalBandWidth, horizontalAxisVerticalStep,
				band, out degree)?.ToArray();

			// Inverted, so a line's offset is measured from the band's far end rather than its
			// start.
			GridView.PlacedGridLine[] rangesWithRenderedSizes = MeasureRangesAndUpdateBoundingRects(ranges?.ToList(), band.EffectiveRange, verticalBandWidth, true);

			if (ranges == null)
				ranges = new GridView.AxisLabel[0];

			// The widest label across all bands sets how much horizontal room is reserved for the
			// band labels.
			foreach (var r in ranges)
				lastAxisLabelDepth = Math.Max(lastAxisLabelDepth, r.Width);

			band.Constraints = new GridView.GridSnapshot(currentBand, rangesWithRenderedSizes, degree);
			nextVerticalBandTop += verticalBandWidth + _Theme.BandSpacing;
		}

		// Stored on the graph so that OnRender can build an AxisLayout with the same label depth
		// that arrange used.
		_Data.Zoom = lastAxisLabelDepth;
		double horizontalAxisSpace = finalSize.Width - lastAxisLabelDepth - calc.TotalMargin;
		// When the labels leave no width for the plot, the band layout is kept but the horizontal
		// axis is not laid out.
		if (horizontalAxisSpace < 0)
		{
			ContentMargin = new Thickness(lastAxisLabelDepth + calc.TotalMargin, 0, 0, finalSize.Height - nextVerticalBandTop + _Theme.BandSpacing);
			return finalSize;
		}

		var hLeft = lastAxisLabelDepth + calc.TotalMargin;
		var rr = _Data.VisibleRange;
		// Horizontal lines are chosen by spacing over the visible range and are not inverted, so
		// offsets grow from hLeft.
		var rendered = MeasureRangesAndUpdateBoundingRects(calc.BuildGridLinesBySpacing(_Data, rr, horizontalAxisSpace, horizontalAxisVerticalStep, null, out int horizontalDegree), rr, horizontalAxisSpace, false);

		_Data.Layout = new GridView.GridLayout(new ValueRange(hLeft, hLeft + horizontalAxisSpace), rendered, horizontalDegree);

		// The plot area starts after the label column and ends at the layout's EndEdge; the bottom
		// margin is everything below it.
		ContentMargin = new Thickness(hLeft, 0, 0, finalSize.Height - calc.EndEdge);
		return base.ArrangeOverride(finalSize);
	}

	void RenderSingleGridLine(DrawingContext drawingContext, AxisLayout uiSize, GridView.Band band,
		Pen gridLinesPen, Pen textPen, Pen textBorders)
	{
		double top = band.ConstraintRange.GetStart();

		// Vertical overlap bounds: Descending lines push this floor down to their text bottom, and
		// Ascending lines pull maxRightTop up to their text top. A later label is drawn only if it
		// fits between the two.
		double lastTextTop = double.MinValue;

		double maxRightTop = double.MaxValue;

		foreach (var entry in Zip(band.Constraints.Lines))
		{
			var l = entry.Line;
			double value = top + l.VisualDistance;
			double virtualHeight = uiSize.FontSize;

			double textTop;
			switch (entry.Alignment)
			{
				case TextAlignment.Start:
					textTop = value - virtualHeight;
					break;
				case TextAlignment.End:
					textTop = value;
					break;
				default:
					textTop = value - (virtualHeight / 2);
					break;
			}

			double textBottom = textTop + virtualHeight;

			// Grid lines closer than the minimal spacing to an edge of the layout are left out.
			if (uiSize.NearestEdgeDistance(value) >= _MinimalVerticalLabelSpacing)
				GuideRenderer.DrawHorizontalLine(drawingContext, gridLinesPen, uiSize.StartEdge, uiSize.StartEdge + uiSize.AvailableLength, value, false);

			// A label is drawn only when it fits between the space already claimed by earlier
			// labels in Zip order; otherwise only the half-length tick from the else branch is
			// drawn.
			if (textTop >= lastTextTop && textBottom <= maxRightTop)
			{
				double textLeft = uiSize.Origin - l.Definition.Width;
				Point topLeft = new Point(textLeft, textTop);
				GuideRenderer.DrawText(drawingContext, _Theme?.Foreground, l.Definition.Glyphs, topLeft);

				if (textBorders != null)
					drawingContext.DrawRectangle(null, textBorders, new Rect(topLeft.X, topLeft.Y, l.Definition.Width, virtualHeight));

				// Updates the bound on the side this line's half of the array belongs to, so later
				// inner labels cannot overlap it.
				if (entry.Direction == LineDirection.Descending)
					lastTextTop = Math.Max(lastTextTop, textBottom);
				else
					maxRightTop = Math.Min(maxRightTop, textTop);
				GuideRenderer.DrawHorizontalLine(drawingContext, textPen, uiSize.StartEdge - uiSize.ExternalMargin - uiSize.LabelSpacing, uiSize.StartEdge - uiSize.ExternalMargin, value, false);
			}
			else
			{
				GuideRenderer.DrawHorizontalLine(drawingContext, textPen, uiSize.StartEdge - uiSize.ExternalMargin - uiSize.LabelSpacing / 2,
					uiSize.StartEdge - uiSize.ExternalMargin, value, false);
			}
		}
	}

	void RenderHorizontalGridLines(DrawingContext drawingContext, AxisLayout uiSize, GridView data,
		Pen gridLinesPen, Pen textPen, Pen textBorders)
	{
		if (data.GridLines == null)
			return;
		// Same scheme as the band labels but along X, with an extra MinimalPrintedAxisLabelSpacing
		// gap on each side.
		double lastTextLeft = double.MinValue;
		double maxRightLeft = double.MaxValue;

		foreach (var entry in Zip(data.GridLines))
		{
			var l = entry.Line;
			double value = uiSize.StartEdge + l.VisualDistance;
			double virtualWidth = l.Definition.Width;

			double textLeft;
			switch (entry.Alignment)
			{
				case TextAlignment.Start:
					textLeft = value;
					break;
				case TextAlignment.End:
					textLeft = value - virtualWidth;
					break;
				default:
					textLeft = value - (virtualWidth / 2);
					break;
			}

			double textRight = textLeft + virtualWidth;

			if (uiSize.NearestEndDistance(value) >= _MinimalVerticalLabelSpacing)
				GuideRenderer.DrawVerticalLine(drawingContext, gridLinesPen, value, 0, uiSize.EndEdge, false);

			// Example: a first label at 0 that is 40 wide is centred to span -20..20 and moves
			// lastTextLeft to 20. A next label centred at 30 would start at 10, which is less than
			// 20 + 5, so it gets only a short tick.
			if (textLeft >= lastTextLeft + MinimalPrintedAxisLabelSpacing && textRight <= maxRightLeft - MinimalPrintedAxisLabelSpacing)
			{
				Point topLeft = new Point(textLeft, uiSize.LabelPosition);
				GuideRenderer.DrawText(drawingContext, _Theme?.Foreground, l.Definition.Glyphs, topLeft);
				if (textBorders != null)
					drawingContext.DrawRectangle(null, textBorders, new Rect(topLeft.X, topLeft.Y, virtualWidth, uiSize.FontSize));
				if (entry.Direction == LineDirection.Ascending)
					lastTextLeft = Math.Max(lastTextLeft, textRight);
				else
					maxRightLeft = Math.Min(maxRightLeft, textLeft);
				GuideRenderer.DrawVerticalLine(drawingContext, textPen, value, uiSize.EndEdge + uiSize.ExternalMargin,
					uiSize.EndEdge + uiSize.ExternalMargin + uiSize.LabelSpacing, false);
			}
			else //The text won't fit. Draw a smaller line
			{
				GuideRenderer.DrawVerticalLine(drawingContext, textPen, value, uiSize.EndEdge + uiSize.ExternalMargin,
					uiSize.EndEdge + uiSize.ExternalMargin + uiSize.LabelSpacing / 2, false);
			}
		}
	}

	internal void SetTheme(GraphPresenterTheme theme)
	{
		_Theme = theme;
	}

	public void SetGraph(GridView newData)
	{
		_Data = newData;
		// Arrange is invalidated as well as the visual, so the band constraints and Zoom that
		// OnRender reads are recomputed for the new graph.
		InvalidateArrange();
		InvalidateVisual();
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		base.OnRender(drawingContext);
		GridView data = _Data;
		if (data == null || data.Bands.Length < 1 || _Theme == null)
			return;

		// Uses the label depth stored in Zoom by the last arrange pass, so the drawn geometry
		// matches the computed margins.
		AxisLayout calc = new AxisLayout(Layout, _Theme, ActualWidth, ActualHeight, data.Zoom);
		Pen gridLinesPen = new Pen(_Theme?.GridLines, 1);
		Pen textPen = new Pen(_Theme?.Foreground, 1);
		Pen textBorders = new Pen(_Theme.Foreground, 1);
		// Label bounding boxes are drawn only when _ShowDebugBoxes is set; this pen is what the
		// render helpers receive as textBorders.
		Pen textBoundingPen = _ShowDebugBoxes ? new Pen(Brushes.Red, 1) : null;

		foreach (var band in data.Bands)
			RenderSingleGridLine(drawingContext, calc, band, gridLinesPen, textPen, textBoundingPen);

		for (int i = 0; i < (data.Bands.Length - 1); i++)
		{
			double v = data.Bands[i].ConstraintRange.GetEnd();

			double sp = _Theme.BandSeparatorThickness;

			// Centres the separator in the gap after band i. Example: spacing 10 and thickness 2
			// put it at v + 4 to v + 6, inside v to v + 10.
			double top = v + (_Theme.BandSpacing - sp) / 2;

			drawingContext.DrawRectangle(_Theme.BandSeparator, null, new Rect(calc.StartEdge, top, calc.AvailableLength, sp));
		}

		RenderHorizontalGridLines(drawingContext, calc, data, gridLinesPen, textPen, textBoundingPen);
		// Frames the plot area from the top down to EndEdge, but only when there are horizontal
		// grid lines.
		if (data.GridLines != null)
			drawingContext.DrawRectangle(null, textBorders, new Rect(calc.StartEdge, 0, calc.AvailableLength, calc.EndEdge));
	}
}
