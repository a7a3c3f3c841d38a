using System;

/// <summary>
/// The document behind a graph view: its bands, and the backend that formats its numbers.
/// </summary>
public interface ChartHost
{
	ChartBackend Backend { get; }
	event EventHandler BandsChanged;
	BandDefinition[] GetBands();
}

/// <summary>
/// Formats the numbers of a graph's axes and data tips; null leaves the view's default format.
/// </summary>
public interface ChartBackend
{
	string FormatNumber(FormatRequest request);
}

/// <summary>
/// A number to format: its value, the digits asked for, whether it is a value (rather than a
/// time) axis number, and the value span of one view unit (NaN when unknown).
/// </summary>
public readonly struct FormatRequest
{
	public readonly double Value;
	public readonly int Digits;
	public readonly bool IsValueAxis;
	public readonly double Resolution;

	public FormatRequest(double value, int digits, bool isValueAxis, double resolution)
	{
		Value = value;
		Digits = digits;
		IsValueAxis = isValueAxis;
		Resolution = resolution;
	}
}

/// <summary>
/// One band of a graph (a strip with its own value axis) and the series drawn in it.
/// </summary>
public interface BandDefinition
{
	event EventHandler SeriesChanged;
	SeriesDefinition[] GetSeries();
}

/// <summary>
/// One series of a band: its points and what draws them.
/// </summary>
public interface SeriesDefinition
{
	ISeriesData GetData();
	IGeometrySource GetGeometrySource();
}

/// <summary>
/// The points of a series, in ascending order of X, and the rectangle they cover.
/// </summary>
public interface ISeriesData
{
	event EventHandler<SeriesChangedArgs> Changed;
	SeriesExtent GetExtent();
	int GetCount();
	GraphPoint GetPoint(int index);
}

/// <summary>
/// Says from which X on the points of a series changed; null when all of them may have.
/// </summary>
public class SeriesChangedArgs : EventArgs
{
	public readonly double? ChangedFrom;

	public SeriesChangedArgs(double? changedFrom)
	{
		ChangedFrom = changedFrom;
	}
}

/// <summary>
/// The ranges of X and Y that the points of a series cover.
/// </summary>
public readonly struct SeriesExtent
{
	readonly ValueRange _X, _Y;

	public SeriesExtent(ValueRange x, ValueRange y)
	{
		_X = x;
		_Y = y;
	}

	public ValueRange GetXRange() => _X;
	public ValueRange GetYRange() => _Y;
}

/// <summary>
/// A series source that keeps geometry prepared for a scale (data units per view unit); null
/// when it has none for that scale.
/// </summary>
public interface ICachedGeometrySource
{
	IGeometry GetGeometry(double scale);
}

/// <summary>
/// The geometry of a series taken from its points as they are, for sources that prepare none.
/// </summary>
public class DefaultGeometry : IGeometry
{
	public readonly ISeriesData Source;
	public readonly double Scale;

	public DefaultGeometry(ISeriesData source, double scale)
	{
		Source = source;
		Scale = scale;
	}

	public bool IsEmpty() => Source.GetCount() == 0;

	public ValueRange? FindRange(double min, double max) => RangeFinder.FindRange(Source, new ValueRange(min, max));
}

public static class RangeFinder
{
	/// <summary>
	/// The first point whose X is not below x (the count when there is none).
	/// </summary>
	public static int LowerBound(ISeriesData source, double x)
	{
		int lo = 0, hi = source.GetCount();
		while (lo < hi)
		{
			int mid = (lo + hi) / 2;
			if (source.GetPoint(mid).GetX() < x)
				lo = mid + 1;
			else
				hi = mid;
		}
		return lo;
	}

	/// <summary>
	/// The range of the Y values of the points whose X lies within the bounds (NaN values left
	/// out), or null when there are none.
	/// </summary>
	public static ValueRange? FindRange(ISeriesData source, ValueRange bounds)
	{
		double min = double.PositiveInfinity, max = double.NegativeInfinity;
		int count = source.GetCount();
		for (int i = LowerBound(source, bounds.GetMin()); i < count; i++)
		{
			var point = source.GetPoint(i);
			if (point.GetX() > bounds.GetMax())
				break;
			if (double.IsNaN(point.GetY()))
				continue;
			min = Math.Min(min, point.GetY());
			max = Math.Max(max, point.GetY());
		}
		if (min > max)
			return null;
		return new ValueRange(min, max);
	}
}

/// <summary>
/// Finds the point of a series under the pointer.
/// </summary>
public abstract class HitTestCache
{
	/// <summary>
	/// The point nearest to (x, y) along X, given in data coordinates; distance receives how far
	/// it is from the pointer horizontally, in view units. Null when the series is empty.
	/// </summary>
	public abstract HitResult HitTest(double x, double y, ICoordinateMapping mapping, out double distance);
}

public class SeriesHitTester : HitTestCache
{
	readonly ISeriesData _Source;

	public SeriesHitTester(ISeriesData source)
	{
		_Source = source;
	}

	public override HitResult HitTest(double x, double y, ICoordinateMapping mapping, out double distance)
	{
		distance = double.MaxValue;
		int count = _Source.GetCount();
		if (count == 0)
			return null;
		int next = RangeFinder.LowerBound(_Source, x);
		int best = -1;
		double pointerX = mapping.ToPosition(x, Direction.ToView);
		// Only the two points around x can be the nearest ones along X.
		for (int i = Math.Max(0, next - 1); i <= Math.Min(count - 1, next); i++)
		{
			double d = Math.Abs(mapping.ToPosition(_Source.GetPoint(i).GetX(), Direction.ToView) - pointerX);
			if (d < distance)
			{
				distance = d;
				best = i;
			}
		}
		var point = _Source.GetPoint(best);
		return new HitResult(best, point, point);
	}
}
