using Avalonia.Media;

/// <summary>
/// How an overlay block is drawn on the scroll bar: filled, split between two fills, or outlined.
/// </summary>
public class OverlayAttributes
{
    public IBrush Fill;
    public IBrush SecondaryFill;
    public bool IsBordered;

    public OverlayAttributes(IBrush fill, bool isBordered)
    {
        Fill = fill;
        IsBordered = isBordered;
    }
}
