using System;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>A scrolling step of the scroll bar that its owner may carry out itself.</summary>
    public enum ScrollBarAction
    {
        PaneScrollLeft,
        PaneScrollRight,
        PanePageLeft,
        PanePageRight,
        /// <summary>A wheel turn; Delta holds its signed amount.</summary>
        ScrollWheelSigned,
    }

    /// <summary>Offers a scrolling step to the owner; setting IsHandled replaces the default scrolling.</summary>
    public class ScrollBarActionEventArgs : EventArgs
    {
        public ScrollBarActionEventArgs(ScrollBarAction action, double delta)
        {
            Action = action;
            Delta = delta;
        }

        public ScrollBarAction Action { get; }
        public double Delta { get; }
        public bool IsHandled { get; set; }
    }
}
