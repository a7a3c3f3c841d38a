/// <summary>
/// The clipboard of a view's window: Avalonia's for an Avalonia control, the system clipboard for a
/// WPF view.
/// </summary>
public class ClipboardService
{
	readonly Avalonia.Input.Platform.IClipboard _Clipboard;

	ClipboardService(Avalonia.Input.Platform.IClipboard clipboard)
	{
		_Clipboard = clipboard;
	}

	/// <summary>The clipboard of the view's window (the system clipboard for a WPF view or an Avalonia control not in a window yet).</summary>
	public ClipboardService(object view)
		: this(view is Avalonia.Controls.Control control ? Avalonia.Controls.TopLevel.GetTopLevel(control)?.Clipboard : null)
	{
	}

	/// <summary>The clipboard of the view's window; null for an Avalonia control that is not in a window yet.</summary>
	public static ClipboardService TryCreate(object view)
	{
		if (view is Avalonia.Controls.Control control)
		{
			var clipboard = Avalonia.Controls.TopLevel.GetTopLevel(control)?.Clipboard;
			return clipboard == null ? null : new ClipboardService(clipboard);
		}
		return new ClipboardService(null);
	}

	public static void SetText(object view, string text) => TryCreate(view)?.SetText(text);

	/// <summary>The text on the clipboard, or null when it holds none.</summary>
	public string GetText()
	{
		if (_Clipboard != null)
			return AppHost.BlockOnTask(_Clipboard.GetTextAsync());
		return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;
	}

	public void SetText(string text)
	{
		if (_Clipboard != null)
			_ = _Clipboard.SetTextAsync(text);
		else
			System.Windows.Clipboard.SetText(text);
	}
}
