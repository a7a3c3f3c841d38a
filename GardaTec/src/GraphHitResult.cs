using DravidorDevTools.Debugging;

/// <summary>
/// A point of a graph, in data coordinates.
/// </summary>
public readonly struct GraphPoint
{
	readonly double _X, _Y;

	public GraphPoint(double x, double y)
	{
		_X = x;
		_Y = y;
	}

	public double GetX() => _X;
	public double GetY() => _Y;
}

/// <summary>
/// The data point of a series found under the pointer: its index in the series, its value and
/// the location on the series' line that the pointer snaps to.
/// </summary>
public class HitResult
{
	public HitResult(int index, GraphPoint point, GraphPoint location)
	{
		Index = index;
		Point = point;
		Location = location;
	}

	public int Index { get; }
	public GraphPoint Point { get; }
	public GraphPoint Location { get; }
}

/// <summary>
/// A graph series whose points are debugged values; the data tip shows the value formatted.
/// </summary>
public interface DataSeries
{
	ExpressionValue GetValue(int index);
}

/// <summary>
/// Maps graph values to pixel positions (horizontally) and offsets (vertically), and back.
/// </summary>
public interface ICoordinateMapping
{
	double ToPosition(double value, Direction direction);
	double ToOffset(double value, Direction direction);
}

/// <summary>
/// A stretch of a plotted line between two horizontal positions: a range (a vertical bar from
/// the min to the max value), or a line going up or down from the start to the end value.
/// </summary>
public readonly struct PlotSegment
{
	public PlotSegment(double left, double right, double startValue, double endValue, SegmentKind kind)
	{
		Left = left;
		Right = right;
		StartValue = startValue;
		EndValue = endValue;
		Kind = kind;
	}

	public static PlotSegment Empty => new PlotSegment(double.NaN, double.NaN, double.NaN, double.NaN, SegmentKind.Range);

	public double Left { get; }
	public double Right { get; }
	public double StartValue { get; }
	public double EndValue { get; }
	public SegmentKind Kind { get; }

	public double MinValue => System.Math.Min(StartValue, EndValue);
	public double MaxValue => System.Math.Max(StartValue, EndValue);

	public bool IsEmpty() => double.IsNaN(Left);
	public bool HasDistinctEnd() => Right != Left || EndValue != StartValue;
}
