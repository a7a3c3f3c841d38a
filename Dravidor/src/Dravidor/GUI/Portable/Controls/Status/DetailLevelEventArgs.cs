using System;

namespace Dravidor.GUI.Portable.Controls.Status
{
    /// <summary>Tells that the detailed log was shown or hidden, and the window height that then fits.</summary>
    public class DetailLevelEventArgs : EventArgs
    {
        public DetailLevelEventArgs(bool isDetailedLogExpanded, double finalWindowHeight)
        {
            IsDetailedLogExpanded = isDetailedLogExpanded;
            FinalWindowHeight = finalWindowHeight;
        }

        public bool IsDetailedLogExpanded { get; }
        public double FinalWindowHeight { get; }
    }
}
