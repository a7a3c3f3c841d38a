using Avalonia;

public partial struct LayoutSlot
{
    /// <summary>The clip of the slot, or null when it has none.</summary>
    Rect? ActiveRect() => HasClip ? _clipRect : (Rect?)null;
}

public partial struct LayoutSlot
{
    /// <summary>The slot moved to start at <paramref name="left"/> pixels, keeping its right edge.</summary>
    public LayoutSlot GetPixelPerfectCodeElementBoxBounds(int left)
        => new LayoutSlot(new Rect(left, ArrangeRect.Top, System.Math.Max(0, ArrangeRect.Right - left), ArrangeRect.Height));
}
