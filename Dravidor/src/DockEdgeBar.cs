/*
 * Draws a solid strip of one brush along a single edge at a fixed thickness. The constructor sets
 * that thickness as Width for left or right edges and as Height for any other edge. Measuring asks
 * for the thickness across the edge and all of the available length along it. Rendering fills the
 * whole arranged bounds with the brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;

public class DockEdgeBar : PortableSimpleControl, IEditorAdornment
{
    readonly IBrush _color;
    PortableDirection _edge;
    readonly int _margin;


    public PortableDirection Edge
    {
        get => _edge;
        private set => _edge = value;
    }

    public Control Control => this;

    public int Order => 0;

    public DockEdgeBar(IBrush color, PortableDirection edge, int margin)
    {
        _color = color;
        Edge = edge;
        _margin = margin;
        if (Edge == PortableDirection.Left || Edge == PortableDirection.Right)
            Width = _margin;
        else
            Height = _margin;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // For a Left edge with margin 4 and 300 available in height, the result is 4 by 300.
        if (Edge == PortableDirection.Left || Edge == PortableDirection.Right)
            return new Size(_margin, availableSize.Height);
        return new Size(availableSize.Width, _margin);
    }

    protected override void OnRender(DrawingContext context)
    {
        var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);
        context.FillRectangle(_color, rect);
    }

    public override string ToString() => $"{_color} ({Edge})";
}
