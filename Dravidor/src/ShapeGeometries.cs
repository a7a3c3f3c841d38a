/*
 * Static helpers that build closed polygon geometries for small editor glyphs: triangular arrows
 * in four directions, left and right block pointers, and plain and diagonal crosses. Each returns
 * a PathGeometry made by GeometryHelper from a point list computed from its box.
 */
using Avalonia;
using Avalonia.Media;
using Dravidor.GUI.Portable.AdvancedEditor;

public static class ShapeGeometries
{
	/// <summary>
	/// x1 and x2 are horizontal edges and y and h are vertical edges, h being a coordinate rather
	/// than a height; the apex sits midway along the side named by direction, and an unknown
	/// direction gives null.
	/// </summary>
	public static PathGeometry CreateArrowGeometry(PortableDirection direction, double y, double x1, double x2, double h)
	{
		switch (direction)
		{
			case PortableDirection.Top:
				return GeometryHelper.CreatePathGeometry(true, new Point[] { new Point(x1 + (x2 - x1) / 2.0, y), new Point(x1, h), new Point(x2, h) });
			case PortableDirection.Bottom:
				return GeometryHelper.CreatePathGeometry(true, new Point[] { new Point(x1 + (x2 - x1) / 2.0, h), new Point(x1, y), new Point(x2, y) });
			case PortableDirection.Left:
				return GeometryHelper.CreatePathGeometry(true, new Point[] { new Point(x1, y + (h - y) / 2.0), new Point(x2, y), new Point(x2, h) });
			case PortableDirection.Right:
				return GeometryHelper.CreatePathGeometry(true, new Point[] { new Point(x2, y + (h - y) / 2.0), new Point(x1, y), new Point(x1, h) });
			default:
				return null;
		}
	}

	public static PathGeometry CreateRightPointerGeometry(double x, double y, double h)
	{
		// Fits a right-pointing arrow in an h by h square at (x, y), with the head half the width
		// and the shaft half the height, e.g. x 0, y 0 and h 20 give a shaft from y 5 to 15, a
		// head base at x 10 and a tip at (20, 10).
		double headWidth = h / 2.0;
		double centerY = y + h / 2.0;
		double halfShaftThickness = h * 0.5 / 2.0;
		double shaftTop = centerY - halfShaftThickness;
		double shaftBottom = centerY + halfShaftThickness;
		double headBaseX = x + h - headWidth;
		return GeometryHelper.CreatePathGeometry(true, new Point[] { new Point(x, shaftTop), new Point(headBaseX, shaftTop), new Point(headBaseX, y), new Point(x + h, centerY), new Point(headBaseX, y + h), new Point(headBaseX, shaftBottom), new Point(x, shaftBottom) });
	}

	public static PathGeometry CreateLeftPointerGeometry(double x, double y, double h)
	{
		double headWidth = h / 2.0;
		double centerY = y + h / 2.0;
		double halfShaftThickness = h * 0.5 / 2.0;
		double shaftTop = centerY - halfShaftThickness;
		double shaftBottom = centerY + halfShaftThickness;
		// Mirrors the right pointer: the head base sits half a width from the left edge and the
		// tip is at (x, centerY).
		double headBaseX = x + headWidth;
		return GeometryHelper.CreatePathGeometry(true, new Point[] { new Point(x + h, shaftTop), new Point(headBaseX, shaftTop), new Point(headBaseX, y), new Point(x, centerY), new Point(headBaseX, y + h), new Point(headBaseX, shaftBottom), new Point(x + h, shaftBottom) });
	}

	public static PathGeometry CreateCrossGeometry(double x, double y, double w, double h, double lineWidth = 0.25)
	{
		// Bar thickness is lineWidth of w for the vertical bar and lineWidth of h for the
		// horizontal one, so w 20 with 0.25 gives a vertical bar from centerX - 2.5 to centerX +
		// 2.5.
		double halfVerticalBarWidth = w * lineWidth / 2.0;
		double halfHorizontalBarHeight = h * lineWidth / 2.0;
		double centerX = x + w / 2.0;
		double centerY = y + h / 2.0;
		return GeometryHelper.CreatePathGeometry(true, new Point[] { new Point(centerX - halfVerticalBarWidth, y), new Point(centerX + halfVerticalBarWidth, y), new Point(centerX + halfVerticalBarWidth, centerY - halfHorizontalBarHeight), new Point(x + w, centerY - halfHorizontalBarHeight), new Point(x + w, centerY + halfHorizontalBarHeight), new Point(centerX + halfVerticalBarWidth, centerY + halfHorizontalBarHeight), new Point(centerX + halfVerticalBarWidth, y + h), new Point(centerX - halfVerticalBarWidth, y + h), new Point(centerX - halfVerticalBarWidth, centerY + halfHorizontalBarHeight), new Point(x, centerY + halfHorizontalBarHeight), new Point(x, centerY - halfHorizontalBarHeight), new Point(centerX - halfVerticalBarWidth, centerY - halfHorizontalBarHeight) });
	}

	public static PathGeometry CreateChamferedCrossGeometry(double x, double y, double w, double h, double lineWidth = 0.25)
	{
		// An X shape whose corner cuts and centre notches all use w * lineWidth / 2 on both axes,
		// e.g. 2.5 for w 20.
		double value = w * lineWidth / 2.0;
		double right = x + w;
		double bottom = y + h;
		double cornerOffset = value;
		return GeometryHelper.CreatePathGeometry(true, new Point[] { new Point(x, y + cornerOffset), new Point(x + cornerOffset, y), new Point(x + w / 2.0, y + h / 2.0 - cornerOffset), new Point(right - cornerOffset, y), new Point(right, y + cornerOffset), new Point(x + w / 2.0 + cornerOffset, y + h / 2.0), new Point(right, bottom - cornerOffset), new Point(right - cornerOffset, bottom), new Point(x + w / 2.0, y + h / 2.0 + cornerOffset), new Point(x + cornerOffset, bottom), new Point(x, bottom - cornerOffset), new Point(x + w / 2.0 - cornerOffset, y + h / 2.0) });
	}
}
