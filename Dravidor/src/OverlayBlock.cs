/*
 * One marker span drawn on a scroll track, as OnRender uses it: pixel offset, length and drawing
 * attributes, where End is Offset + Length.
 */
using Avalonia;
using Avalonia.Media;

public struct OverlayBlock
{
    public readonly int Offset;
    public readonly int Length;
    public OverlayAttributes Attributes;
    public int End => Offset + Length;

    public OverlayBlock(OverlayAttributes attributes, int offset, int length)
    {
        Attributes = attributes;
        Offset = offset;
        Length = length;
    }

    public override string ToString() => $"{Offset}..{End} = {Attributes}";
}
