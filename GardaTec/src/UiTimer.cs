using System;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// Calls an action on the UI thread at a fixed interval for as long as it lives, for the WPF
/// windows that poll a background operation; Dispose stops it.
/// </summary>
public class UiTimer : IDisposable
{
	DispatcherTimer _Timer;

	public UiTimer(DependencyObject owner, int intervalMs, Action action)
	{
		_Timer = new DispatcherTimer(TimeSpan.FromMilliseconds(intervalMs), DispatcherPriority.Background, (s, e) => action(), owner?.Dispatcher ?? Dispatcher.CurrentDispatcher);
		_Timer.Start();
	}

	/// <summary>
	/// Starts a timer like the constructor; the last argument is the action's state, ignored.
	/// </summary>
	public static UiTimer Start(DependencyObject owner, int intervalMs, Action action, object state) => new UiTimer(owner, intervalMs, action);

	public void Dispose()
	{
		_Timer?.Stop();
		_Timer = null;
	}
}
