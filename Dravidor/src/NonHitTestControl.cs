using Avalonia;
using Avalonia.Controls;

public abstract class NonHitTestControl : Dravidor.GUI.Portable.Abstractions.PortableSimpleControl, Avalonia.Rendering.ICustomHitTest
{
    /// <summary>
    /// Always reports a miss, so pointer input passes through to whatever lies beneath.
    /// </summary>
    public bool HitTest(Point point) => false;
}
