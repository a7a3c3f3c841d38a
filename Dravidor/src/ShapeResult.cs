using Avalonia;
using Avalonia.Media;

/// <summary>A drawn icon shape: its geometry and how the corners of its outline are joined.</summary>
public struct ShapeResult
{
    public ShapeResult(Geometry geometry, PenLineJoin lineJoin)
    {
        Geometry = geometry;
        LineJoin = lineJoin;
    }

    public Geometry Geometry { get; }
    public PenLineJoin LineJoin { get; }
    public Rect Bounds => Geometry?.Bounds ?? default;
}
