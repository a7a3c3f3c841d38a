/*
 * Gives the docking layout a control's screen rectangle, null while hidden, and saves state of the
 * window hosting it.
 */
using System.Windows;
using System.Windows.Controls;
using static Dravidor.DockingFramework.DockLayout;

internal class ControlWindowInfo: IWindowStateProvider
{
    private Control _Control;

    public ControlWindowInfo(Control control)
    {
        _Control = control;
    }

    public Rect? Bounds
    {
        get
        {
            if (!_Control.IsVisible)
                return null;
            // Size is truncated before mapping corners to screen, so a width of 100.7 spans 100
            // units.
            return new Rect(
                _Control.PointToScreen(new Point(0, 0)),
                _Control.PointToScreen(new Point((int)_Control.ActualWidth, (int)_Control.ActualHeight)));
        }
    }

    public SavedWindowState SaveState()
    {
        var wnd = Window.GetWindow(_Control);
        if (wnd == null)
            return null;

        return SavedWindowState.FromWindow(wnd);
    }
}
