using Avalonia;

public partial struct LayoutSlot
{
    /// <summary>The clip of the slot, or null when it has none.</summary>
    Rect? ActiveRect() => HasClip ? _clipRect : (Rect?)null;
}
