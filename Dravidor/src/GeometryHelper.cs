/*
 * Builds polyline path figures and geometries from a list of points. The first point is the start,
 * and each later point adds a stroked straight segment. Null or empty input gives null from both
 * methods.
 */
using Avalonia;
using Avalonia.Media;
using Dravidor.Core.Tools;

public class GeometryHelper
{
    /// <summary>
    /// Rect is an immutable struct, so the caller's variable is replaced through the ref with a new
    /// one.
    /// </summary>
    public static void SetX(ref Rect rect, double x) => rect = new Rect(x, rect.Y, rect.Width, rect.Height);
    public static void SetY(ref Rect rect, double y) => rect = new Rect(rect.X, y, rect.Width, rect.Height);

    public static PathFigure CreatePathFigure(bool closed, params Point[] points)
    {
        if (points.IsNullOrEmpty()) return null;

        // Three points give two segments; a single point gives a figure with a start point and no
        // segments.
        var lines = new LineSegment[points.Length - 1];
        for (int i = 1; i < points.Length; i++) lines[i - 1] = new LineSegment() { Point = points[i], IsStroked = true };

        return new PathFigure() { StartPoint = points[0], Segments = new PathSegments(lines), IsClosed = closed };
    }

    public static PathGeometry CreatePathGeometry(bool closed, params Point[] points)
    {
        var f = CreatePathFigure(closed, points);
        if (f == null)
            return null;

        var geom = new PathGeometry();
        geom.Figures.Add(f);
        return geom;
    }
}
