/*
 * Carries one tab drag to its handlers: mouse event, dragged tab, floating flag, offset and
 * originating capture handler.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Dravidor.DockingFramework.Internal;

internal class TabDragEventArgs: EventArgs
{
    public MouseEventArgs MouseArgs;
    public DockableTab Tab;
    public bool IsFloatingDrag;
    public Vector Offset;
    /// <summary>
    /// Only the origin is fixed after construction; handlers may reassign the other fields.
    /// </summary>
    public readonly DragCaptureHandler Origin;

    public TabDragEventArgs(MouseEventArgs mouseArgs, DockableTab tab, bool isFloatingDrag, Vector offset, DragCaptureHandler origin)
    {
        MouseArgs = mouseArgs;
        Tab = tab;
        IsFloatingDrag = isFloatingDrag;
        Offset = offset;
        Origin = origin;
    }
}
