/*
 * A dispatcher timer set up in one call from a millisecond interval, a tick handler and an enabled
 * flag. Its ITimerControl Start and Stop forward to the base timer.
 */
using Avalonia.Threading;

public class StartableDispatcherTimer : DispatcherTimer, ITimerControl
{
	public static Dispatcher UiDispatcher => Dispatcher.UIThread;

	/// <summary>
	/// A null priority falls back to Background. IsEnabled is set last, so the timer runs only once
	/// the interval and handler are in place.
	/// </summary>
	public StartableDispatcherTimer(double intervalMs, System.EventHandler tick, bool isEnabled, DispatcherPriority? priority, Dispatcher dispatcher)
		: base(priority ?? DispatcherPriority.Background)
	{
		Interval = System.TimeSpan.FromMilliseconds(intervalMs);
		Tick += tick;
		IsEnabled = isEnabled;
	}

	void ITimerControl.Start()
	{
		base.Start();
	}

	void ITimerControl.Stop()
	{
		base.Stop();
	}
}
