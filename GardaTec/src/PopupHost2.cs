using System;
using System.Windows;
using System.Windows.Controls.Primitives;

/// <summary>
/// The control that the debugger's expression popups open over: it anchors them, keeps the popups
/// attached to it, and passes on the keys typed while they are open.
/// </summary>
public interface PopupHost2
{
	UIElement GetPlacementTarget();
	void AttachPopup(Popup popup);
	event EventHandler<KeyRoutingInfo> PreviewPortableKeyboardEvent;
}

public static class PopupPositioner
{
	/// <summary>
	/// Places the popup at the given offset from its placement target.
	/// </summary>
	public static void SetPosition(Popup popup, double x, double y)
	{
		popup.HorizontalOffset = x;
		popup.VerticalOffset = y;
	}
}
