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
