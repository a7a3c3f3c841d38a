using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

/// <summary>
/// The popup that a control shows when the pointer rests over it (the editor's text, a breakpoint
/// margin, a disassembly listing): a HoverDelayController whose hover request is handed to the
/// Opening handlers as a MouseSource. Whatever content and placement they set is shown.
/// </summary>
public class HoverPopup : HoverDelayController
{
	public HoverPopup(Control host, int proximityTolerance, int? delayMilliseconds)
		: base(host, proximityTolerance, delayMilliseconds)
	{
		HoverRequested += OnHoverRequested;
		PopupClosed += (s, e) => Closed?.Invoke(this, e);
		PopupChanged += p => Shown?.Invoke(p);
	}

	/// <summary>Raised when the popup is about to open; a handler that sets Content makes it open.</summary>
	public event EventHandler<MouseSource> Opening;
	public event EventHandler Closed;
	/// <summary>Raised with the popup once it is shown.</summary>
	public event Action<Popup> Shown;

	void OnHoverRequested(object sender, PointerDragEventArgs e)
	{
		var source = new MouseSource(e.PointerData, e.IsLeftButton, false);
		Opening?.Invoke(this, source);
		if (source.Content != null)
		{
			e.Payload = source.Content;
			e.Target = source.Placement;
		}
	}
}

/// <summary>
/// A request for hover content at the pointer (or from the keyboard): handlers set Content, and
/// where it goes (Placement; by default at the pointer).
/// </summary>
public class MouseSource : PointerDragEventArgs
{
	public MouseSource(PointerEventArgs pointerData, bool isLeftButton, bool isKeyboardTriggered)
		: base(pointerData, isLeftButton)
	{
		IsKeyboardTriggered = isKeyboardTriggered;
	}

	/// <summary>The pointer event the request came from.</summary>
	public PointerEventArgs MouseArgs => PointerData;
	public PointerEventArgs LastMouseEvent => PointerData;
	public bool IsKeyboardTriggered { get; }

	public object Content
	{
		get => Payload;
		set => Payload = value;
	}

	public PositionBase Placement
	{
		get => Target;
		set => Target = value;
	}

	/// <summary>Whether pointer events over the popup also reach the control under it.</summary>
	public bool ForwardMouseEvents { get; set; }

	/// <summary>Shows the content as the tooltip (at the pointer, unless a placement is set).</summary>
	public void ShowTooltip(object content) => Content = content;

	/// <summary>The element the pointer is over, or null (a request from the keyboard).</summary>
	public object GetElementUnderMouse() => PointerData?.Source;
}

/// <summary>
/// Where popup content goes.
/// </summary>
public static class PopupContent
{
	/// <summary>At a point of the host control.</summary>
	public class AtPoint : PositionBase.PointPosition
	{
		public AtPoint(double x, double y) : base(x, y)
		{
		}
	}
}
