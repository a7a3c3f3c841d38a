/*
 * Supplies the entry point that builds a docking host with a default theme, plus helpers it uses.
 * These include a name set for saving layouts and a mouse-capture driver for drags. That driver
 * forwards screen-space hover positions to a drag session and performs the drop on mouse release.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;

public static class DockManagerFactory
{
    public static IDockingHost Create(ErrorReporter2 host, ThemeHost theme = null, bool allowAuxiliary = true)
    {
        return new DockManager(host, theme ?? new ThemeHost(), allowAuxiliary);
    }
}

public class LayoutNameRegistry
{
    HashSet<string> names;
    public void AddName(string name)
    {
        // The set is created on the first name; duplicate names are ignored.
        if (names == null)
            names = new HashSet<string>();
        names.Add(name);
    }
}

class DragCaptureHandler
{
    private readonly FrameworkElement mMirror;
    private Func<DraggableElementSummary> mArgsFactory;
    private DockOverlayManager captureInstance;

    public DragCaptureHandler(FrameworkElement element, MouseEventArgs args)
    {
        mMirror = element;
    }

    /// <summary>
    /// Captures the mouse on the element, so moves and the release reach these handlers even
    /// outside its bounds.
    /// </summary>
    internal void StartCapture(DockOverlayManager instance, Func<DraggableElementSummary> argsFactory)
    {
        mArgsFactory = argsFactory;
        captureInstance = instance;
        mMirror.CaptureMouse();
        mMirror.MouseMove += on_MouseMove;
        mMirror.MouseUp += on_MouseUp;
    }

    private void on_MouseUp(object sender, MouseButtonEventArgs e)
    {
        mMirror.ReleaseMouseCapture();
        mMirror.MouseMove -= on_MouseMove;
        mMirror.MouseUp -= on_MouseUp;
        ReleaseCapture();
    }

    private void on_MouseMove(object sender, MouseEventArgs e)
    {
        captureInstance?.UpdateHover(mMirror.PointToScreen(e.GetPosition(mMirror)));
    }

    private void ReleaseCapture()
    {
        // Interlocked.Exchange clears the factory before it runs, so it is invoked at most once. A
        // drop happens only when it supplies an element, and the session is disposed either way.
        var args = Interlocked.Exchange(ref mArgsFactory, null)?.Invoke();
        if (args.HasValue && args.Value.Element != null)
            captureInstance?.HandleDrop(args.Value);
        DisposeHelper.Dispose(ref captureInstance);
    }
}

public class ErrorEventArgs : EventArgs
{
    public Exception Exception;
    public string Message;
    public ErrorEventArgs(Exception ex, string msg)
    {
        Exception = ex;
        Message = msg;
    }
}

public class LayoutChangedEventArgs2 : EventArgs
{
    public LayoutChangedEventArgs2() { }
}
