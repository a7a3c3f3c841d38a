/*
 * Connects the editor's scheduling and hover behavior to Avalonia. AvaloniaDispatcher sends posts,
 * invokes and timers to the UI thread dispatcher. HoverDelayController watches pointer movement on
 * a host control and, once the pointer has been still for the configured delay, raises
 * HoverRequested and shows a popup from the handler's result. Presses and mouse drags reset the
 * wait, and a periodic timer running only while the host is visible checks how long the pointer
 * has been idle.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using System;
using Dravidor.GUI.Portable.Abstractions;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dravidor.Core.Tools;

public class AvaloniaDispatcher : ActionScheduler
{
	public readonly Dispatcher dispatcher;
	public AvaloniaDispatcher()
	{
		dispatcher = Dispatcher.UIThread;
	}
	public override bool IsOnUiThread => dispatcher.CheckAccess();
	protected override void PostAction(Action Callback, DispatcherPriorityValue Options)
	{
		// Queues the callback without waiting, while Invoke blocks until the UI thread has run its
		// callback and returns the result.
		dispatcher.Post(Callback);
	}

	protected override object Invoke(Func<object> Callback)
	{
		return dispatcher.Invoke(Callback);
	}

	public override ITimerControl CreateTimer(double Ms, EventHandler Handler, bool Periodic = true)
	{
		return new StartableDispatcherTimer(Ms, Handler, Periodic, null, dispatcher);
	}
}

public partial class HoverDelayController : IDisposable
{
	readonly Control host;
	StartableDispatcherTimer _showTimer;
	IDisposable _visibilityMonitor;
	StartableDispatcherTimer _enhanceTimer;
	Popup _popup;
	/// <summary>
	/// Set only by moves made with no left or right button held and at least 200 ms after the last
	/// recorded press.
	/// </summary>
	PointerEventArgs _latestArgs; // last pointer arguments received
	DateTime _lastMove;
	/// <summary>
	/// Arms a hover: set by qualifying moves, cleared by a press or once a popup request fires, so
	/// each pause raises at most one request.
	/// </summary>
	bool _passInitialized = true;
	int _intervalByTime;
	int externalProximityTolerance;
	DateTime _lastPressed;

	public int DefaultDelay => 1000;

	public HoverDelayController(Control host, int proximityTolerance = 30, int? ShowIntellisenseTooltipDelayMilliseconds = null)
	{
		this.host = host;
		externalProximityTolerance = proximityTolerance;

		// Tunnel routing lets the host see moves and presses before its children handle them.
		host.AddHandler(InputElement.PointerMovedEvent, OnHostPointerMoved, RoutingStrategies.Tunnel);
		host.AddHandler(InputElement.PointerPressedEvent, OnPressedForPassInit, RoutingStrategies.Tunnel);

		this._intervalByTime = ShowIntellisenseTooltipDelayMilliseconds ?? DefaultDelay;

		_showTimer = new StartableDispatcherTimer(InvisibleMovementInterval(_intervalByTime), OnShowTimer, host.IsVisible, null, null);
		// The show timer runs only while the host is visible.
		_visibilityMonitor = Dravidor.GUI.Portable.Abstractions.PortableSimpleControl.MonitorVisibility(host, bIsVisible => _showTimer.IsEnabled = bIsVisible);
	}

	void OnPressedForPassInit(object sender, PointerPressedEventArgs e)
	{
		if (_passInitialized)
		{
			_lastPressed = DateTime.Now;
			_passInitialized = false;
		}
	}

	public void ChangeIntervals(int? ShowIntellisenseTooltipDelayMilliseconds)
	{
		int newIntervalByTime = ShowIntellisenseTooltipDelayMilliseconds ?? DefaultDelay;
		if (newIntervalByTime == _intervalByTime)
			return;
		_intervalByTime = newIntervalByTime;
		_showTimer.Interval = TimeSpan.FromMilliseconds(InvisibleMovementInterval(_intervalByTime));
	}

	/// <summary>
	/// Polling runs at one fifth of the delay with a 50 ms floor: 1000 gives 200 ms and 100 gives
	/// 50 ms.
	/// </summary>
	static int InvisibleMovementInterval(int ShowIntellisenseTooltipDelayMilliseconds)
	{
		return System.Math.Max(50, ShowIntellisenseTooltipDelayMilliseconds / 5);
	}

	public event EventHandler<PointerDragEventArgs> HoverRequested;
	Control CreateBorderedPopup(Control Contained)
	{
		var border = new Border();
		border.Child = new ContentControl { Content = Contained };
		return border;
	}

	void ShowSuppressed()
	{
		_passInitialized = false;

		// Requires the pointer to be over the host and a recorded move; HoverRequested handlers
		// fill Payload, Target and IsDragStarted, which are then passed to ShowPopup.
		if (!AvaloniaExtensions.IsPointerOverElement(host))
			return;

		if (_latestArgs == null)
			return;

		var args = new PointerDragEventArgs(_latestArgs, host.IsKeyboardFocusWithin);
		HoverRequested?.Invoke(this, args);

		ShowPopup(args.Payload, args.Target, args.IsDragStarted);
	}

	public bool IsPopupOpen => _popup?.IsOpen ?? false;
	public event EventHandler PopupClosed;

	public event Action<Popup> PopupChanged;

	void OnPointerMovedNearPopup(object sender, PointerEventArgs e)
	{
		if (_popup?.IsOpen ?? false)
		{
			var controlInPopup = _popup?.Child;
			if (controlInPopup is not null)
			{
				var localToPopup = e.GetPosition(controlInPopup);

				var popupSize = AvaloniaExtensions.GetSize(controlInPopup);

				double dx = 0, dy = 0;

				// Horizontal
				if (localToPopup.X < 0) dx = -localToPopup.X;
				else if (localToPopup.X > popupSize.Width) dx = localToPopup.X - popupSize.Width;

				// Vertical
				if (localToPopup.Y < 0) dy = -localToPopup.Y;
				else if (localToPopup.Y > popupSize.Height) dy = localToPopup.Y - popupSize.Height;

				// Uses the larger of the horizontal and vertical distances outside the popup's
				// bounds, which is 0 inside it; 40 px right and 10 px below gives 40, closing the
				// popup at the default tolerance of 30.
				double distance = System.Math.Max(dx, dy);
				if (distance > externalProximityTolerance)
				{
					_popup.IsOpen = false;
				}
			}
		}
	}

	void OnShowTimer(object sender, EventArgs e)
	{
		if (!_passInitialized)
			return;

		if (_popup != null)
			return;

		if (_enhanceTimer != null)
			return;

		// With a 1000 ms delay: 400 ms idle waits for the next tick, 600 ms idle starts a 400 ms
		// one-shot timer, and 1000 ms or more shows at once.
		var diff = (int)(DateTime.Now - _lastMove).TotalMilliseconds;
		if (diff > (_intervalByTime / 2))
		{
			var remainingTime = _intervalByTime - diff;
			if (remainingTime <= 0)
			{
				ShowSuppressed();
				return;
			}

			_enhanceTimer?.Stop();

			_enhanceTimer = new StartableDispatcherTimer(remainingTime, OnDiscardTakeoverTimer, true, null, null);
		}
	}

	void OnDiscardTakeoverTimer(object sender, EventArgs e)
	{
		// Stops the timer on its first tick and clears the field so OnShowTimer may schedule
		// again.
		_enhanceTimer?.Stop();
		_enhanceTimer = null;
		ShowSuppressed();
	}

	void OnHostPointerMoved(object sender, PointerEventArgs e)
	{
		if (!AvaloniaExtensions.IsLeftButtonPressed(e, host) && !AvaloniaExtensions.IsRightButtonPressed(e, host) && TimeHelpers.HasElapsedSince(_lastPressed, 200))
		{
			_latestArgs = e;
			_lastMove = DateTime.Now;
			_passInitialized = true;
		}
	}

	public void Dispose()
	{
		host.RemoveHandler(InputElement.PointerMovedEvent, OnHostPointerMoved);
		host.RemoveHandler(InputElement.PointerPressedEvent, OnPressedForPassInit);

		_visibilityMonitor?.Dispose();
		_showTimer?.Stop();
		_enhanceTimer?.Stop();
		_enhanceTimer = null;
	}

	void ClosePopup(object sender, EventArgs e)
	{
		if (_popup != null)
			_popup.IsOpen = false;
	}

	private void OnPopupClosed(object? sender, EventArgs e)
	{
		// Clearing the popup lets OnShowTimer start new hover requests.
		_popup = null;
		PopupClosed?.Invoke(this, EventArgs.Empty);
	}
}
