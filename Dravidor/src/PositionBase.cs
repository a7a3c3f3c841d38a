/*
 * Wraps an Avalonia Point in one of two PositionBase subclasses with identical shape, so callers
 * distinguish a position from an offset only by its type.
 */
using Avalonia;

public abstract class PositionBase
{
	public class PointPosition : PositionBase
	{
		public readonly Point Point;

		public PointPosition(Point Point)
		{
			this.Point = Point;
		}

		public PointPosition(double X, double Y)
		{
			Point = new Point(X, Y);
		}
	}

	public class PointOffset : PositionBase
	{
		public readonly Point Point;

		public PointOffset(Point Point)
		{
			this.Point = Point;
		}

		public PointOffset(double X, double Y)
		{
			Point = new Point(X, Y);
		}
	}
}
