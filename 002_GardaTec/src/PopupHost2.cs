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

/// <summary>
/// The PopupHost2 of an Avalonia control (the source editor, the disassembly view): there is no
/// WPF element to place the debugger's WPF popups against, so a popup opened over the control itself
/// is placed on the screen at the control's point its offsets name, and closes when the control
/// goes away. The keys pressed in the control are passed on.
/// </summary>
public class EditorPopupHost : PopupHost2
{
	public readonly Avalonia.Controls.Control Control;

	public EditorPopupHost(Avalonia.Controls.Control control)
	{
		Control = control;
		Control.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
	}

	public event EventHandler<KeyRoutingInfo> PreviewPortableKeyboardEvent;

	public UIElement GetPlacementTarget() => null;

	public void AttachPopup(Popup popup)
	{
		if (popup == null)
			return;
		if (popup.PlacementTarget == null)
		{
			// WPF places absolute popups in device-independent screen units.
			double scaling = Avalonia.Controls.TopLevel.GetTopLevel(Control)?.RenderScaling ?? 1;
			var screen = Avalonia.VisualExtensions.PointToScreen(Control, new Avalonia.Point(popup.HorizontalOffset, popup.VerticalOffset));
			popup.Placement = PlacementMode.Absolute;
			PopupPositioner.SetPosition(popup, screen.X / scaling, screen.Y / scaling);
		}
		EventHandler<Avalonia.VisualTreeAttachmentEventArgs> detached = (s, e) => popup.IsOpen = false;
		Control.DetachedFromVisualTree += detached;
		popup.Closed += (s, e) => Control.DetachedFromVisualTree -= detached;
	}

	void OnKeyDown(object sender, Avalonia.Input.KeyEventArgs e)
	{
		var info = KeyRoutingInfo.KeyInfo.FromEvent(e);
		PreviewPortableKeyboardEvent?.Invoke(this, info);
		if (info.Handled)
			e.Handled = true;
	}
}
