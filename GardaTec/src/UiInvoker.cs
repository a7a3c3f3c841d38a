using System;
using System.Windows.Threading;

/// <summary>
/// Runs actions on the WPF dispatcher of the thread that created it (the IDE shell's UI thread),
/// for the WPF views that hand work back to the UI.
/// </summary>
public class UiInvoker : UiDispatcher
{
	readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;

	public override bool IsOnUiThread => _Dispatcher.CheckAccess();

	protected override void PostAction(Action callback, DispatchPriority priority)
	{
		_Dispatcher.BeginInvoke(callback, ToWpfPriority(priority));
	}

	protected override object Invoke(Func<object> callback) => _Dispatcher.Invoke(callback);

	public override ITimerControl CreateTimer(double ms, EventHandler handler, bool periodic = true) => new Timer(_Dispatcher, ms, handler, periodic);

	static DispatcherPriority ToWpfPriority(DispatchPriority priority)
	{
		switch (priority)
		{
			case DispatchPriority.Background:
				return DispatcherPriority.Background;
			case DispatchPriority.UserInterface:
				return DispatcherPriority.Input;
			default:
				return DispatcherPriority.Normal;
		}
	}

	sealed class Timer : ITimerControl
	{
		readonly DispatcherTimer _Timer;

		public Timer(Dispatcher dispatcher, double ms, EventHandler handler, bool periodic)
		{
			_Timer = new DispatcherTimer(TimeSpan.FromMilliseconds(ms), DispatcherPriority.Normal, handler, dispatcher);
			_Timer.Stop();
			if (!periodic)
				_Timer.Tick += (s, e) => _Timer.Stop();
		}

		public void Start() => _Timer.Start();

		public void Stop() => _Timer.Stop();
	}
}
