using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

public partial class HoverDelayController
{
	/// <summary>
	/// Closes the popup shown, if any, and asks for the content again at once (without waiting
	/// for the delay or a move), at the last position of the pointer over the host.
	/// </summary>
	public void RefreshNow()
	{
		if (_popup != null)
		{
			_popup.IsOpen = false;
			_popup = null;
		}
		if (_latestArgs == null)
			return;
		var args = new PointerDragEventArgs(_latestArgs, host.IsKeyboardFocusWithin);
		HoverRequested?.Invoke(this, args);
		ShowPopup(args.Payload, args.Target, args.IsDragStarted);
	}

	/// <summary>
	/// Opens the hover popup with the content the HoverRequested handlers gave: a control, or any
	/// other object shown as text. It opens at the target position (relative to the host), else at
	/// the pointer, and closes once the pointer moves further away than the proximity tolerance.
	/// During a drag it stays until closed explicitly.
	/// </summary>
	void ShowPopup(object payload, PositionBase target, bool isDragStarted)
	{
		if (payload == null)
			return;
		var content = payload as Control ?? new TextBlock { Text = payload.ToString() };
		var point = target switch
		{
			PositionBase.PointPosition p => p.Point,
			PositionBase.PointOffset o => _latestArgs.GetPosition(host) + o.Point,
			_ => _latestArgs.GetPosition(host),
		};
		var popup = new Popup
		{
			Child = CreateBorderedPopup(content),
			PlacementTarget = host,
			Placement = PlacementMode.AnchorAndGravity,
			PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.TopLeft,
			PlacementGravity = Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.BottomRight,
			HorizontalOffset = point.X,
			VerticalOffset = point.Y,
			IsLightDismissEnabled = !isDragStarted,
		};
		popup.Closed += OnPopupClosed;
		if (!isDragStarted)
			host.AddHandler(InputElement.PointerMovedEvent, OnPointerMovedNearPopup, RoutingStrategies.Tunnel);
		popup.Closed += (s, e) => host.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMovedNearPopup);
		((ISetLogicalParent)popup).SetParent(host);
		_popup = popup;
		PopupChanged?.Invoke(popup);
		popup.IsOpen = true;
	}
}
