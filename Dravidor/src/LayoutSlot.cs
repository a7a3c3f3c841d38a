using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

public partial struct LayoutSlot
{
    /// <summary>The clip of the slot, or null when it has none.</summary>
    Rect? ActiveRect() => HasClip ? _clipRect : null;
}

public partial struct LayoutSlot
{
    /// <summary>The slot moved to start at <paramref name="left"/> pixels, keeping its right edge.</summary>
    public LayoutSlot GetPixelPerfectCodeElementBoxBounds(int left)
        => new LayoutSlot(new Rect(left, ArrangeRect.Top, System.Math.Max(0, ArrangeRect.Right - left), ArrangeRect.Height));
}

public partial struct LayoutSlot
{
    /// <summary>
    /// Places a visual that draws itself (a line element's own visual): it moves to the top left
    /// of the slot and takes the slot's clip. A control goes through the Control overload, which
    /// arranges it.
    /// </summary>
    public void ApplyLayout(Visual visual, ElementLayer placement)
    {
        if (visual is Control control)
        {
            ApplyLayout(control, placement);
            return;
        }
        if (visual == null)
            return;
        if (visual is PositionedVisualBase positioned)
            positioned.Offset = new Vector(ArrangeRect.X, ArrangeRect.Y);

        var clip = ActiveRect();
        if (clip == null)
            visual.Clip = null;
        else
            visual.Clip = new RectangleGeometry((Rect)clip);
        visual.InvalidateVisual();
    }
}
