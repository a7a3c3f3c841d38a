using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DravidorDevTools.Debugging;

/// <summary>
/// Offers completion for an expression being typed in a watch or graph window.
/// </summary>
public interface ICompletionProvider
{
	/// <summary>A completion session for the text at the caret (which it may move), or null.</summary>
	CompletionSession TryStartCompletionSession(CompletionContext view, string text, ref int caretIndex, char autoCompleteChar);
}

/// <summary>
/// The optional columns of a watch window.
/// </summary>
[Flags]
public enum ColumnFlags
{
	None = 0,
	Type = 1,
	Address = 2,
	Size = 4,
}

namespace GardaTec.Debugging.Watch
{
/// <summary>
/// The value cell of a watch row: it shows the node's value and offers its detail views (its
/// memory, a plot), raising ShowDetailRequested when one is asked for.
/// </summary>
public class WatchValueCell : ContentControl
{
	public event Action<WatchValueCell, DetailRequestEventArgs> ShowDetailRequested;

	/// <summary>Asks the window to show the detail next to this cell.</summary>
	public void RequestDetail(DebugExpressionDetail detail)
	{
		if (detail != null)
			ShowDetailRequested?.Invoke(this, new DetailRequestEventArgs(detail));
	}
}
}

/// <summary>
/// Where a watch window's popups (value details) open: over the given element, which they are
/// placed against.
/// </summary>
public class PopupHost : PopupHost2
{
	readonly FrameworkElement _Target;

	public PopupHost(FrameworkElement target)
	{
		_Target = target;
		_Target.PreviewKeyDown += OnPreviewKeyDown;
	}

	public event EventHandler<KeyRoutingInfo> PreviewPortableKeyboardEvent;

	public UIElement GetPlacementTarget() => _Target;

	/// <summary>The popup is placed against the target and closes with the target's window.</summary>
	public void AttachPopup(Popup popup)
	{
		if (popup == null)
			return;
		popup.PlacementTarget ??= _Target;
		var window = Window.GetWindow(_Target);
		if (window != null)
			window.Closed += (s, e) => popup.IsOpen = false;
	}

	void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
	{
		if (PreviewPortableKeyboardEvent == null)
			return;
		// WPF's key names are the portable key names for the keys the popups handle (Enter, Escape, letters).
		var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
		if (!Enum.TryParse(key.ToString(), out Dravidor.ObjectSystem.Keyboard.PortableKeyCode code))
			return;
		var modifiers = Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers.None;
		var wpfModifiers = System.Windows.Input.Keyboard.Modifiers;
		if ((wpfModifiers & System.Windows.Input.ModifierKeys.Control) != 0)
			modifiers |= Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers.Control;
		if ((wpfModifiers & System.Windows.Input.ModifierKeys.Shift) != 0)
			modifiers |= Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers.Shift;
		if ((wpfModifiers & System.Windows.Input.ModifierKeys.Alt) != 0)
			modifiers |= Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers.Alt;
		var args = new KeyRoutingInfo.KeyInfo(code, modifiers);
		PreviewPortableKeyboardEvent(this, args);
		if (args.Handled)
			e.Handled = true;
	}
}

/// <summary>
/// Where the debugger's tooltips open over a source or disassembly editor (Dravidor's Avalonia
/// editor): no WPF element holds the editor, so a popup is placed at the screen point where the
/// editor shows the pointer (or the bottom of the hovered line), and the keys typed in the editor
/// are passed on to it.
/// </summary>
public class EditorPopupHost : PopupHost2
{
	readonly Avalonia.Controls.Control _Editor;

	public EditorPopupHost(Avalonia.Controls.Control editor)
	{
		_Editor = editor;
		_Editor.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
	}

	public event EventHandler<KeyRoutingInfo> PreviewPortableKeyboardEvent;

	/// <summary>The popups have no WPF element to be placed against (see SetPosition).</summary>
	public UIElement GetPlacementTarget() => null;

	public void AttachPopup(Popup popup)
	{
		if (popup != null)
			popup.Placement = PlacementMode.AbsolutePoint;
	}

	/// <summary>
	/// Places the popup at the pointer of the mouse event, below the given line bottom when there
	/// is one (editor coordinates), converted to the screen points a WPF popup is placed at.
	/// </summary>
	public void SetPosition(Popup popup, MouseSource source, double? verticalPosition)
	{
		var point = source.LastMouseEvent.GetPosition(_Editor);
		var screen = Avalonia.VisualExtensions.PointToScreen(_Editor, new Avalonia.Point(point.X, verticalPosition > 0 ? verticalPosition.Value : point.Y));
		double scaling = Avalonia.Controls.TopLevel.GetTopLevel(_Editor)?.RenderScaling ?? 1;
		popup.Placement = PlacementMode.AbsolutePoint;
		PopupPositioner.SetPosition(popup, screen.X / scaling, screen.Y / scaling + 2);
	}

	void OnKeyDown(object sender, Avalonia.Input.KeyEventArgs e)
	{
		if (PreviewPortableKeyboardEvent == null)
			return;
		var args = KeyRoutingInfo.KeyInfo.FromEvent(e);
		PreviewPortableKeyboardEvent(this, args);
		if (args.Handled)
			e.Handled = true;
	}
}
