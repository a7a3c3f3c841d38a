using System;
using System.Diagnostics;
using System.Windows.Media;

partial class GeometryPlot
{
	partial class GeometryBuilder
	{
		/// <summary>
		/// Plots the visible part of the source one pixel column at a time: a column whose values
		/// differ becomes a range (a bar from its lowest to its highest value), a column with one
		/// value a point of the line; columns without values are bridged by the line.
		/// </summary>
		public GeometryPlot Build()
		{
			var watch = Stopwatch.StartNew();
			double left = Math.Floor(_Mapping.ToPosition(_VisibleRange.GetMin(), Direction.Forward));
			double right = Math.Ceiling(_Mapping.ToPosition(_VisibleRange.GetMax(), Direction.Forward));
			for (double x = left; x < right; x++)
			{
				double from = _Mapping.ToPosition(x, Direction.FromView), to = _Mapping.ToPosition(x + 1, Direction.FromView);
				if (_Source.FindRange(Math.Min(from, to), Math.Max(from, to)) is ValueRange values && !values.IsEmpty())
				{
					var kind = values.GetMin() == values.GetMax() ? SegmentKind.Ascending : SegmentKind.Range;
					AddSegment(MapToScreen(new PlotSegment(from, from, values.GetMin(), values.GetMax(), kind), _Mapping));
				}
			}
			FlushFigure();
			return new GeometryPlot(_Figures.Count == 0 ? null : new PathGeometry(_Figures), _Rectangles.ToArray(), _SinglePoints.ToArray(), _Style, watch.Elapsed);
		}
	}
}
