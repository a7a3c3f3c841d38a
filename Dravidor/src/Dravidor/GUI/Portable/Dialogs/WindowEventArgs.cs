using System;
using Avalonia.Controls;

namespace Dravidor.GUI.Portable.Dialogs
{
    /// <summary>Tells that the active window of a host changed: the window now on top (null when none is left).</summary>
    public class WindowEventArgs : EventArgs
    {
        public WindowEventArgs(Window window, SelectionMode mode)
        {
            Window = window;
            Mode = mode;
        }

        public Window Window { get; }
        /// <summary>Single when a window was closed, None when one was opened.</summary>
        public SelectionMode Mode { get; }
    }
}
