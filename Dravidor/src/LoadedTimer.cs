/*
 * Runs a callback on a dispatcher timer only while a control is loaded, enabling the timer on
 * Loaded and disabling it on Unloaded. Exceptions from the callback are swallowed on each tick.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;

public class LoadedTimer
{
	private DispatcherTimer _timer;
	private readonly Action _callback;

	public LoadedTimer(Control control, int interval, Action callback)
	{
		if (control != null && interval > 0 && callback != null)
		{
			// The interval is in milliseconds, and the timer starts enabled only if the control is
			// already loaded.
			_timer = new StartableDispatcherTimer(interval, OnTick, control.IsLoaded, DispatcherPriority.Normal, null);
			control.Loaded += (sender, e) => _timer.IsEnabled = control.IsLoaded;
			control.Unloaded += (sender, e) => _timer.IsEnabled = control.IsLoaded;
		}
		_callback = callback;
	}

	private void OnTick(object sender, EventArgs e)
	{
		try
		{
			_callback?.Invoke();
		}
		catch
		{
		}
	}

	/// <summary>
	/// Returns null for a null control or a zero interval; other inputs go to the constructor.
	/// </summary>
	public static LoadedTimer Create(Control control, int interval, Action callback)
	{
		if (control == null || interval == 0)
			return null;
		return new LoadedTimer(control, interval, callback);
	}
}
