using System;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Status;

namespace Dravidor.Core.Tasks
{
    /// <summary>
    /// A background task that the GUI follows: its status, its itemized progress, and its end.
    /// </summary>
    public interface IRunningTask
    {
        StatusReport StatusMessage { get; }
        ProgressModel Progress { get; }
        bool IsCompleted { get; }
        event EventHandler Finished;
        void Cancel();
        /// <summary>Waits up to <paramref name="milliseconds"/> for the task to end; true if it has.</summary>
        bool TryWait(int milliseconds);
    }
}
