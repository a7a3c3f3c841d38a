/*
 * Runs a callback on a dispatcher timer only while a control is visible. The timer starts enabled
 * if the control is visible, and each reported visibility change turns it on or off. Callback
 * exceptions are swallowed on each tick, and Dispose ends both the monitoring and the timer.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using Dravidor.GUI.Portable.Abstractions;

public class VisibilityTimer : IDisposable
{
	private DispatcherTimer _timer;
	private readonly Action _callback;
	private IDisposable _visibilityMonitor;

	public bool IsRunning
	{
		get => _timer.IsEnabled;
		set => _timer.IsEnabled = value;
	}

	public VisibilityTimer(Control control, int interval, Action callback, DispatcherPriority? priority = null)
	{
		if (control != null && interval > 0 && callback != null)
		{
			_timer = new StartableDispatcherTimer(interval, OnTick, control.IsVisible, priority, null);
			_visibilityMonitor = PortableSimpleControl.MonitorVisibility(control, OnVisibilityChanged);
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
	/// Returns null for a null control or a zero interval. The priority passes to
	/// StartableDispatcherTimer, which uses Background when it is null.
	/// </summary>
	public static VisibilityTimer Create(Control control, int interval, Action callback, DispatcherPriority? priority = null)
	{
		if (control == null || interval == 0)
			return null;
		return new VisibilityTimer(control, interval, callback, priority);
	}

	public void Dispose()
	{
		// Unregisters the visibility callback, so it cannot start the timer again, then stops it.
		_visibilityMonitor?.Dispose();
		IsRunning = false;
	}

	private void OnVisibilityChanged(bool isVisible)
	{
		_timer.IsEnabled = isVisible;
	}
}
