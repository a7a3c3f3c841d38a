/*
 * Computes the pixel layout of a graph's axis area and turns a value range into lists of grid
 * labels. Two WPF overlay controls use that layout to draw hover guides and a selection band. Each
 * control gets its theme through SetTheme and its presenter through SetGraphData, and each of
 * these calls requests a re-render. OnRender draws nothing until both are set, and it rebuilds an
 * AxisLayout from the control's current size and the presenter's Zoom on every pass. Each control
 * lazily creates one ControlMetrics for text measurement.
 */
using GardaTec.Graphs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Point = System.Windows.Point;

/// <summary>
/// Value-type layout whose margins scale with the text line height and the theme multipliers, and
/// whose edges are fixed pixel offsets from the control bounds. It also builds grid label lists,
/// measuring label text through the stored metrics.
/// </summary>
internal struct AxisLayout
{
	public readonly double LabelSpacing;
	public readonly double LabelMargin;
	public readonly double ExternalMargin;
	public readonly double TotalMargin;
	public readonly double FontSize;
	public readonly double Origin;
	public readonly double StartEdge;
	public readonly double AvailableLength;
	public readonly double EndEdge;
	public readonly double LabelPosition;
    private readonly ControlMetrics TextMeasurementControl;

    /// <summary>
    /// Origin takes captionHeight, so everything on the start side is offset by it; h is the control
    /// width, which AvailableLength runs along, and w its height, which EndEdge runs along.
    /// </summary>
    public AxisLayout(ControlMetrics metrics, GraphPresenterTheme theme, double h, double w, double captionHeight)
    {
		FontSize = metrics.ControlTextLineHeight;
		// With no theme, the spacing and the extra margin each default to half a line height and
		// the external margin to 2 pixels, so a 12 px line gives 6 + 6 + 2 = 14 px of TotalMargin.
		LabelSpacing = FontSize * (theme == null ? 0.5 : theme.GridToLabelSpacingMultiplier);
		LabelMargin = FontSize * (theme == null ? 0.5 : theme.ExtraLabelMarginMultiplier);

        ExternalMargin = theme == null ? 2 : theme.GridAreaToExternalLineMargin;

		TotalMargin = LabelSpacing + LabelMargin + ExternalMargin;
		TextMeasurementControl = metrics;

        Origin = captionHeight;
        StartEdge = Origin + TotalMargin;
        AvailableLength = h - StartEdge;
        // The bottom edge reserves one text line plus spacing and margins, and LabelPosition then
        // places labels inside that reserved band.
        EndEdge = w - FontSize - LabelSpacing - LabelMargin - ExternalMargin;
        // With those defaults and w = 200, EndEdge = 200 - 12 - 6 - 6 - 2 = 174 and LabelPosition
        // = 174 + 2 + 3 + 6 = 185, so a 12 px label ends at 197.
        LabelPosition = EndEdge + ExternalMargin + LabelSpacing / 2 + LabelMargin;
	}

	/// <summary>
	/// Returns the distance to whichever is closer, the top (0) or EndEdge; with EndEdge 174, y =
	/// 150 gives 24.
	/// </summary>
	public double NearestEdgeDistance(double y)
    {
        var dTop = Math.Abs(y - 0);
        var dBottom = Math.Abs(y - EndEdge);
        return Math.Min(dTop, dBottom);
    }

    /// <summary>
    /// StartEdge + AvailableLength equals h, so this is the distance to the nearer of the start
    /// edge or the far control edge.
    /// </summary>
    public double NearestEndDistance(double x)
    {
        var dLeft = Math.Abs(x - StartEdge);
        var dRight = Math.Abs(x - (StartEdge + AvailableLength));
        return Math.Min(dLeft, dRight);
    }

    public List<GridView.AxisLabel> BuildGridLinesByCount(GridView ctl, ValueRange anchors, double gridHeight, double axisLength, GridView.Band unit, out int v)
    {
        v = 0;
        if (anchors.IsEmpty())
            return null;

        try
        {
            double lo = anchors.GetStart();
            double hi = anchors.GetEnd();

            // The target label count is the grid height divided by axisLength, and the step is the
            // range divided by that count, rounded to a value from ctl.TickSteps.
            var labelCnt = gridHeight / axisLength; //Supposed count for grid text labels

            var spacing = NiceScale.RoundToNice((hi - lo) / labelCnt, true, ctl.TickSteps);

			if (spacing == 0)
				return null;

			// Decimal places needed to show the step: 0 at or above 1, otherwise ceil(-log10
			// step), so 0.05 gives ceil(1.30) = 2; the count is reported through v.
			long digits;
            if (spacing >= 1)
                digits = 0;
            else
                digits = (long)Math.Ceiling(- Math.Log10(Math.Abs(spacing)));
			v = (int)digits;
			// Number of steps across the range, passed to FormatValue.
			var mul = (hi - lo) / spacing;
            var ret = new List<GridView.AxisLabel>();
            // The loop stops 0.9 step short of hi and hi is appended afterwards, so a tick too
            // near the end is dropped: lo 0, hi 1, step 0.25 yields 0, .25, .5, .75, 1, but hi
            // 0.95 yields 0, .25, .5, .95.
            for (var value = lo; value < hi - (spacing * 0.9); value += spacing)
            {
                var label = ctl?.FormatValue(value, (int) digits, unit, mul) ?? value.ToString();
                ret.Add(new GridView.AxisLabel(TextMeasurementControl, value, label));
                // Past 1000 labels the whole list is discarded and null returned, with the sizes
                // logged when a control is given.
                if (ret.Count > 1000)
                {
					if (ctl != null)
						ctl.Theme?.LogInfo($"Too many grid lines (size={gridHeight}, spacing={axisLength}, cnt = {labelCnt}, range={hi - lo}, logic={spacing})", LogSeverity.Error);
					return null;
                }
            }


            var last = ctl?.FormatValue(hi, (int) digits, unit, mul) ?? hi.ToString();
			ret.Add(new GridView.AxisLabel(TextMeasurementControl, hi, last));
            return ret;
        }
        catch (Exception ex)
        {
            // Any exception from scaling or formatting is logged through the theme when one is
            // available and becomes a null result.
            if (ctl != null)
	            ctl.Theme?.LogError(ex, "failed to interpret value scaling anchors", ErrorCategory.General);
	        return null;
        }
    }

	/// <summary>
	/// Unlike the count-based builder, axisLength here is a pixel gap converted straight into value
	/// units. The loop includes the end value, and reaching the 1000-label cap returns the labels
	/// built so far instead of null.
	/// </summary>
	public List<GridView.AxisLabel> BuildGridLinesBySpacing(GridView ctl, ValueRange dataPointRange, double actualControlArea, double axisLength, GridView.Band unit, out int v)
	{
        v = 0;

        if (dataPointRange.IsEmpty())
			return null;

		if (actualControlArea <= 0 || axisLength <= 0 || dataPointRange.Span <= 0)
			return null;


		// For example, a 500 px area, a 50 px gap and a span of 10 give a step of 1, 0 digits, mul
		// 10, and labels from start to start+10.
		var spacing = (axisLength * dataPointRange.Span) / (actualControlArea);
		if (spacing <= 0)
			return null;
		long digits;
		if (spacing >= 1)
			digits = 0;
		else
			digits = (long)Math.Ceiling(- Math.Log10(spacing));
		v = (int)digits;
        var mul = dataPointRange.Span / spacing;
        var marks = new List<GridView.AxisLabel>();
		for (var pt = dataPointRange.GetStart(); pt <= dataPointRange.GetEnd(); pt += spacing)
		{
			var label = ctl?.FormatValue(pt, (int) digits, unit, mul) ?? pt.ToString();
            marks.Add(new GridView.AxisLabel(TextMeasurementControl, pt, label));
            if (marks.Count > 1000)
                break;
        }
        return marks;
	}
}

/// <summary>
/// Overlay that draws hover crosshair lines with boxed value labels and an outline square around
/// the snapped point.
/// </summary>
public class HoverGuideControl : RenderedControl
{
    GraphPresenterTheme _currentTheme;
    GridView _currentPresenter;
    ControlMetrics _metrics;
    /// <summary>
    /// Pixels of padding added on every side of each label box; the text is drawn at that same
    /// inset.
    /// </summary>
    const int ClickableArea = 2;

    private ControlMetrics Metrics => _metrics ?? (_metrics = new ControlMetrics(this));

	public void SetTheme(GraphPresenterTheme theme)
    {
        _currentTheme = theme;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
	{
		base.OnRender(drawingContext);

		if (_currentPresenter == null || _currentTheme == null)
			return;

		if (_currentPresenter.GridLines == null)
			return;

		// Rebuilt on each render so size changes apply: the width sets how far the horizontal line
		// runs, and the height places the bottom label band.
		var areaSpecs = new AxisLayout(Metrics, _currentTheme, KeyboardHelper.GetActualWidth(this), KeyboardHelper.GetActualHeight(this), _currentPresenter.Zoom);
        var hoverMarkers = _currentPresenter.Hover.Hover;
		if (hoverMarkers != null)
		{
			var pen = new Pen(_currentTheme.HoverGuideLine, 1);
			var bg = _currentTheme.Background ?? Brushes.White;

			var vertPt = hoverMarkers.Position;
			var horzPt = hoverMarkers.Position;

			var idealPrecision = _currentPresenter.Layout.ValueDisplayPrecision;

			// The X label uses the layout's display precision and no band; the Y label uses the
			// hovered band and its ideal precision.
			var vertLabel = _currentPresenter.FormatValue(hoverMarkers.ValueX, idealPrecision, null, -1);
			GlyphRun glyphRun = Metrics.MakeGlyphRun(vertLabel, out double[] glyphRunWidths);

			Rect vertLabelRect = new Rect();
			if (glyphRun != null) 
			{
				var textWidth = glyphRunWidths.Sum();
				var textHeight = areaSpecs.FontSize;
				// Centred on the pointer X, with its top at the bottom label band.
				vertLabelRect = Rect.Inflate(new Rect(vertPt.X - textWidth / 2, areaSpecs.LabelPosition, textWidth, textHeight), ClickableArea, ClickableArea);
			}


			var horzLabel = _currentPresenter.FormatValue(hoverMarkers.ValueY, hoverMarkers.Band.Constraints.IdealPrecision, hoverMarkers.Band, -1);
			GlyphRun horzGlyphRun = Metrics.MakeGlyphRun(horzLabel, out double[] horzGlyphRunWidths);

			Rect horzLabelRect = new Rect();
			if (horzGlyphRun != null)
			{
				var horzTextWidth = horzGlyphRunWidths.Sum();
				var horzTextHeight = areaSpecs.FontSize;
				// The Y label's right edge sits at Origin, and the box extends to the left of it.
				var x3 = areaSpecs.Origin - horzTextWidth;
				var y3 = horzPt.Y - horzTextHeight / 2;
				horzLabelRect = Rect.Inflate(new Rect(x3, y3, horzTextWidth, horzTextHeight), ClickableArea, ClickableArea);
			}

			// A default Rect means no glyph run was built, so the vertical line stops at EndEdge
			// and the horizontal line starts at StartEdge. Inflated boxes are at least 4 px wide,
			// so they never equal default.
			var vertTop = (vertLabelRect == default(Rect)) ? areaSpecs.EndEdge : vertLabelRect.Top;
			GuideRenderer.DrawVerticalLine(drawingContext, pen, vertPt.X, 0, vertTop, false);

			var horzRight = horzLabelRect == default(Rect) ? areaSpecs.StartEdge : horzLabelRect.Right;
			GuideRenderer.DrawHorizontalLine(drawingContext, pen, horzRight, areaSpecs.StartEdge + areaSpecs.AvailableLength, horzPt.Y, false);
			// The boxes are drawn after the lines so their background hides the line beneath each
			// label.
			if (vertLabelRect != default(Rect))
			{
				drawingContext.DrawRectangle(bg, pen, vertLabelRect);
				GuideRenderer.DrawText(drawingContext, _currentTheme.HoverGuideLine, glyphRun, new Point(vertLabelRect.Left + ClickableArea, vertLabelRect.Top + ClickableArea));
			}

			if (horzLabelRect != default(Rect))
			{
				drawingContext.DrawRectangle(bg, pen, horzLabelRect);
				GuideRenderer.DrawText(drawingContext, _currentTheme.HoverGuideLine, horzGlyphRun, new Point(horzLabelRect.Left + ClickableArea, horzLabelRect.Top + ClickableArea));
			}
        }


		// The snap marker is drawn last, as an unfilled square of SelectedGraphPointSize centred
		// on the point.
		var selHoverMarkers = _currentPresenter.Hover.Snap;
		if (selHoverMarkers != null)
		{
            var size = _currentTheme.SelectedGraphPointSize;
			var rect = new Rect(selHoverMarkers.Position.X - size / 2, selHoverMarkers.Position.Y - size / 2, size, size);
			drawingContext.DrawRectangle(null, new Pen(_currentTheme.Foreground, 1), rect);
        }
    }

    /// <summary>
    /// Replacing the presenter requests a re-render; drawing waits until a theme is also set.
    /// </summary>
    internal void SetGraphData(GridView presenter)
    {
        _currentPresenter = presenter;
        InvalidateVisual();
    }
}

/// <summary>
/// Overlay that shades the horizontal span between the selection point and the anchor, from the top
/// down to EndEdge.
/// </summary>
public class SelectionRangeControl : RenderedControl
{
	GraphPresenterTheme _currentTheme;
	GridView _currentPresenter;
	ControlMetrics _metrics;

	private ControlMetrics Metrics => _metrics ?? (_metrics = new ControlMetrics(this));

	public void SetTheme(GraphPresenterTheme theme)
	{
		_currentTheme = theme;
		InvalidateVisual();
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		base.OnRender(drawingContext);

		if (_currentPresenter == null || _currentTheme == null)
			return;
		
		var selPoints = _currentPresenter.Pointer.Selection;
		if (selPoints != null)
		{
			var end = _currentPresenter.Pointer.Anchor;
			if (end != null)
			{
				var specs = new AxisLayout(Metrics, _currentTheme, KeyboardHelper.GetActualWidth(this), KeyboardHelper.GetActualHeight(this), _currentPresenter.Zoom);
				var y = 0.0;
				var h = specs.EndEdge;

				// Min and max keep the width non-negative whichever side the drag started from.
				var s = Math.Min(selPoints.Position.X, end.Position.X);
				var e = Math.Max(selPoints.Position.X, end.Position.X);

				drawingContext.DrawRectangle(_currentTheme.SelectionFill, null, new Rect(s, y, e - s, h - y));
			}
		}
	}
	/// <summary>
	/// Replacing the presenter requests a re-render; nothing is shaded until a theme is set and
	/// both pointer positions exist.
	/// </summary>
	internal void SetGraphData(GridView presenter)
	{
		_currentPresenter = presenter;
		InvalidateVisual();
	}
}
