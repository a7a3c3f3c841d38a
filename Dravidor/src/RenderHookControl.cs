/*
 * A Control whose Render draws the base content first and then calls a virtual RenderContent that
 * subclasses override to draw on top.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Dravidor.GUI.Portable.Abstractions;

public class RenderHookControl : Control
{
    public override void Render(DrawingContext context) { base.Render(context); RenderContent(context); }
    protected virtual void RenderContent(DrawingContext context) { }
}
