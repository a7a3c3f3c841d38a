/*
 * Turns a linear XY data series into something drawable. LinearRenderer holds the brush, pen,
 * thickness and tolerance, and reads and writes its color as XML. Its CreateRenderer hands the
 * data, coordinate mapping and visible range to GeometryPlot.Create. An empty source gives an
 * empty plot; otherwise a GeometryBuilder collects screen-space segments into open polylines,
 * single points and filled rectangles. GeometryPlot keeps a reference to the renderer and reads
 * its Pen and Brush at each Render, so a brush change shows on the next draw without rebuilding
 * the geometry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Xml;

partial class GeometryPlot : IRenderable
{
	public readonly Geometry geometry;
	public readonly Rect[] rectangles;
	public readonly Point[] points;
	public readonly LinearRenderer style;
	readonly TimeSpan _Duration;

	public TimeSpan Duration => _Duration;

	/// <summary>
	/// Converts a segment's X bounds with ToPosition and its values with ToOffset, rounding each to
	/// whole pixels. It swaps the segment kind between Ascending and Descending; an empty segment
	/// stays empty.
	/// </summary>
	static PlotSegment MapToScreen(PlotSegment segment, ICoordinateMapping mapping)
	{
		if (segment.IsEmpty())
			return PlotSegment.Empty;

		double left = Math.Round(mapping.ToPosition(segment.Left, Direction.Forward));
		double right = Math.Round(mapping.ToPosition(segment.Right, Direction.Forward));
		double start = Math.Round(mapping.ToOffset(segment.StartValue, Direction.Forward));
		double end = Math.Round(mapping.ToOffset(segment.EndValue, Direction.Forward));
		SegmentKind kind = MirrorKind(segment.Kind);
		return new PlotSegment(left, right, start, end, kind);
	}

	static SegmentKind MirrorKind(SegmentKind kind)
	{
		if (kind == SegmentKind.Ascending)
			return SegmentKind.Descending;
		if (kind == SegmentKind.Descending)
			return SegmentKind.Ascending;
		return kind;
	}

	private GeometryPlot(Geometry geometry, Rect[] rectangles, Point[] points, LinearRenderer style, TimeSpan duration)
	{
		this.geometry = geometry;
		this.rectangles = rectangles;
		this.points = points;
		this.style = style;
		_Duration = duration;
	}

	/// <summary>
	/// Lines are only stroked with the style's pen and rectangles are only filled with its brush;
	/// the points array is not drawn here.
	/// </summary>
	public void Render(DrawingContext drawingContext)
	{
		if (geometry != null)
			drawingContext.DrawGeometry(null, style.Pen, geometry);

		foreach (Rect rect in rectangles ?? new Rect[0])
			drawingContext.DrawRectangle(style.Brush, null, rect);
	}

	public static GeometryPlot Create(IGeometry source, ICoordinateMapping mapping, LinearRenderer style, ValueRange visibleRange)
	{
		// An empty source yields a plot with no geometry, no rectangles or points and zero
		// duration, without running the builder.
		if (source.IsEmpty())
			return new GeometryPlot(null, new Rect[0], new Point[0], style, TimeSpan.Zero);

		return new GeometryBuilder(source, mapping, style, visibleRange).Build();
	}

	partial class GeometryBuilder
	{
		readonly IGeometry _Source;
		readonly ICoordinateMapping _Mapping;
		readonly LinearRenderer _Style;
		readonly ValueRange _VisibleRange;
		readonly List<Rect> _Rectangles = new List<Rect>();
		readonly List<Point> _CurrentFigure = new List<Point>();
		readonly List<PathFigure> _Figures = new List<PathFigure>();
		readonly List<Point> _SinglePoints = new List<Point>();

		public GeometryBuilder(IGeometry source, ICoordinateMapping mapping, LinearRenderer style, ValueRange visibleRange)
		{
			_Source = source;
			_Mapping = mapping;
			_Style = style;
			_VisibleRange = visibleRange;
		}

		/// <summary>
		/// Ends the current polyline. One point becomes a single point, two or more become an open
		/// stroked figure, and an empty figure adds nothing. The buffer is cleared in every case.
		/// </summary>
		void FlushFigure()
		{
			if (_CurrentFigure.Count == 1)
				_SinglePoints.Add(_CurrentFigure[0]);
			else if (_CurrentFigure.Count >= 2)
			{
				LineSegment[] segments = new LineSegment[_CurrentFigure.Count - 1];
				for (int i = 1; i < _CurrentFigure.Count; i++)
					segments[i - 1] = new LineSegment { Point = _CurrentFigure[i], IsStroked = true };

				_Figures.Add(new PathFigure { StartPoint = _CurrentFigure[0], Segments = new PathSegmentCollection(segments), IsClosed = false });
			}

			_CurrentFigure.Clear();
		}

		void AddSegment(PlotSegment segment)
		{
			// An empty segment breaks the line, so the next segment starts a new figure.
			if (segment.IsEmpty())
			{
				FlushFigure();
				return;
			}

			// A range segment closes the current line at its start, adds a filled rectangle over
			// its value span and starts a new line at its end. The +1 on each size keeps a
			// single-pixel span one pixel wide and high.
			if (segment.Kind == SegmentKind.Range)
			{
				_CurrentFigure.Add(new Point(segment.Left, segment.StartValue));
				FlushFigure();

				double minHeight = _Style.thickness;
				Rect rect = new Rect(segment.Left, segment.MinValue, segment.Right - segment.Left + 1, segment.MaxValue - segment.MinValue + 1);
				// Grows the rectangle evenly to at least the line thickness. Example: Min = Max =
				// 10 gives height 1, and with thickness 3 it is inflated by 1 on each side to y 9,
				// height 3.
				if (rect.Height < minHeight)
					rect = Rect.Inflate(rect, 0, (minHeight - rect.Height) / 2);

				_Rectangles.Add(rect);
				_CurrentFigure.Add(new Point(segment.Right, segment.EndValue));
				return;
			}

			bool addedStart = false;
			// The start point is skipped when it does not move past the last X already in the
			// figure, which avoids repeating a column.
			if (_CurrentFigure.Count == 0 || segment.Left > _CurrentFigure[_CurrentFigure.Count - 1].X)
			{
				_CurrentFigure.Add(new Point(segment.Left, segment.StartValue));
				addedStart = true;
			}

			// The end point is always added when the start was skipped, and otherwise only if the
			// segment's end differs from its start.
			if (!addedStart || segment.HasDistinctEnd())
				_CurrentFigure.Add(new Point(segment.Right, segment.EndValue));
		}
	}
}

/// <summary>
/// This class is responsible for converting a linear sequence of XY data points to a graphics geometry.
/// </summary>
public class LinearRenderer : IRendererFactory, GeometryNotifier, IGeometrySource
{
	#region Public Accessors
	public readonly double thickness;

	public readonly double tolerance;
	#endregion

	/// <summary>
	/// Brush used to render the data lines.
	/// </summary>
	public Brush Brush
	{
		get
		{
			return _Brush;
		}
		// The pen is rebuilt with the fixed thickness. BrushChanged and then Invalidated are
		// raised on every assignment, even when the same brush is set again.
		set
		{
			_Brush = value;
			_Pen = new Pen(_Brush, thickness);
			if (BrushChanged != null)
				BrushChanged(this, EventArgs.Empty);
			Invalidated?.Invoke(this, EventArgs.Empty);
		}
	}

	public event EventHandler BrushChanged;

	/// <summary>Raised when the renderer draws differently (its brush changed), so the graphs it draws must be drawn again.</summary>
	public event EventHandler Invalidated;

	Pen _Pen;

	Brush _Brush;

	public Pen Pen { get => _Pen; private set => _Pen = value; }

	/// <summary>
	/// Null for any brush that is not a SolidColorBrush.
	/// </summary>
	public Color? Color => (Brush as SolidColorBrush)?.Color;

	/// <summary>
	/// Returns null when the node is missing, its text is empty or the text does not parse as a
	/// color.
	/// </summary>
	public static SolidColorBrush ParseBrush(XmlNode node)
	{
		ColorValue color = default;
		if (node != null && !string.IsNullOrEmpty(node.InnerText))
			if (ColorValue.TryParse(node.InnerText, ref color))
				return new SolidColorBrush(color.ToColor());
		return null;
	}

	/// <summary>
	/// Create a new data line renderer.
	/// </summary>
	/// <param name="brush">Line brush.</param>
	/// <param name="lineThickness">Line thickness.</param>
	public LinearRenderer(Brush brush = null, double lineThickness = 1d, double textBoundaryGrowthFactor = 5)
	{
		tolerance = textBoundaryGrowthFactor;
		thickness = lineThickness;
		// Falls back to red when no brush is given; the pen is built here because the Brush setter
		// is bypassed.
		_Brush = brush ?? Brushes.Red;
		_Pen = new Pen(_Brush, thickness);
	}

	public IRenderable CreateRenderer(IGeometry transform, ICoordinateMapping dataArea, ValueRange visible) => GeometryPlot.Create(transform, dataArea, this, visible);

	/// <summary>
	/// The element belongs to a new XmlDocument, so a caller must import it before appending it to
	/// another document. It returns null when the brush has no solid color.
	/// </summary>
	public XmlNode CreateXmlElement(string tag)
	{
		if (Color is Color sc)
		{
			XmlDocument doc = new XmlDocument();
			var node = doc.CreateElement(tag);
			node.InnerText = ColorValue.FromColor(sc).ToText();
			return node;
		}

		return null;
	}

	public object CreateConfigurator()
	{
		return new GardaTec.Graphs.LinearGraphRendererConfigurator(this);
	}
}
