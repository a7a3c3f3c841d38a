using System;
using Dravidor.Core.Tasks;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// The task that the debugger is running in the background, as the status bar shows it.
	/// </summary>
	public interface BackgroundTasks
	{
		/// <summary>The task to show; null when none runs or it has not run long enough yet.</summary>
		IRunningTask CurrentTask { get; }
		event EventHandler CurrentTaskChanged;
	}

	/// <summary>
	/// Follows one background task at a time. A task is shown only once it has run longer than the
	/// delay given with it, so short loads do not flash in the status bar, and is dropped when it
	/// finishes.
	/// </summary>
	public class BackgroundTaskTracker : BackgroundTasks
	{
		readonly UiDispatcher _Dispatcher;
		IRunningTask _Tracked;
		IRunningTask _Shown;
		ITimerControl _Timer;

		public BackgroundTaskTracker(UiDispatcher dispatcher)
		{
			_Dispatcher = dispatcher;
		}

		public IRunningTask CurrentTask => _Shown;

		public event EventHandler CurrentTaskChanged;

		/// <summary>
		/// Replaces the followed task; null stops following any.
		/// </summary>
		public void Track(IRunningTask task, double delayMilliseconds)
		{
			_Timer?.Stop();
			_Timer = null;
			if (_Tracked != null)
				_Tracked.Finished -= OnFinished;
			_Tracked = task;
			SetShown(null);
			if (task == null || task.IsCompleted)
				return;
			task.Finished += OnFinished;
			if (delayMilliseconds <= 0)
				SetShown(task);
			else
			{
				_Timer = _Dispatcher.CreateTimer(delayMilliseconds, (s, e) =>
				{
					_Timer?.Stop();
					_Timer = null;
					if (_Tracked == task && !task.IsCompleted)
						SetShown(task);
				}, false);
				_Timer.Start();
			}
		}

		void OnFinished(object sender, EventArgs e)
		{
			_Dispatcher.Schedule(() =>
			{
				if (sender == _Tracked)
					Track(null, 0);
			});
		}

		void SetShown(IRunningTask task)
		{
			if (_Shown == task)
				return;
			_Shown = task;
			CurrentTaskChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
