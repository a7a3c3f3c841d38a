using Avalonia.Threading;

public class StartableDispatcherTimer : DispatcherTimer, ITimerControl
{
	/// <summary>
	/// Exposes the UI thread dispatcher that these timers run on.
	/// </summary>
	public static Dispatcher UiDispatcher => Dispatcher.UIThread;

	void ITimerControl.Start()
	{
		base.Start();
	}

	void ITimerControl.Stop()
	{
		base.Stop();
	}
}
