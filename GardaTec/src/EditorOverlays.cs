using System;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Dravidor.GUI.Portable.AdvancedEditor;

/// <summary>
/// What an editor shows over its text, at its top edge (the find and replace bar of a document, the
/// search bar of a terminal): a view model whose PresentableControl is its view. A content that is
/// also an IClosableOverlay is taken away when it asks to close.
/// </summary>
public interface IOverlayContent
{
	object PresentableControl { get; }

	/// <summary>Told true when the view is shown and false when it is taken away.</summary>
	void OnIsDisplayedChanged(bool isDisplayed);
}

/// <summary>A search that a document's find bar can carry on in another document (DocumentSearchModel).</summary>
public interface ISearchSource
{
}

/// <summary>
/// Shows an IOverlayContent over an editor: its view becomes a bar on the editor's top edge, before
/// the other top bars. An editor shows one overlay at a time; showing another replaces it, and
/// showing the one already shown leaves it.
/// </summary>
public static class EditorOverlays
{
	static readonly ConditionalWeakTable<AdvancedEditorPresenter, OverlayBar> _Shown = new ConditionalWeakTable<AdvancedEditorPresenter, OverlayBar>();

	public static void ShowContentAsOverlay(this AdvancedEditorPresenter editor, OverlayPlacement position, IOverlayContent content)
	{
		if (editor == null)
			throw new ArgumentNullException(nameof(editor));
		if (content == null)
			throw new ArgumentNullException(nameof(content));
		if (_Shown.TryGetValue(editor, out var shown))
		{
			if (shown.Content == content)
				return;
			shown.Close();
		}
		var control = content.PresentableControl as Control ?? throw new ArgumentException("The overlay's view is not a control of the editor's UI toolkit: " + content.PresentableControl?.GetType().FullName, nameof(content));
		var bar = new OverlayBar(editor, content, control);
		_Shown.AddOrUpdate(editor, bar);
		editor.AddEditorBar(bar, true);
		content.OnIsDisplayedChanged(true);
	}

	sealed class OverlayBar : IEditorAdornment
	{
		readonly AdvancedEditorPresenter _Editor;
		bool _Closed;

		public OverlayBar(AdvancedEditorPresenter editor, IOverlayContent content, Control control)
		{
			_Editor = editor;
			Content = content;
			Control = control;
			if (content is IClosableOverlay closable)
				closable.RequestingClose += OnRequestingClose;
		}

		public IOverlayContent Content { get; }

		public Control Control { get; }

		public PortableDirection Edge => PortableDirection.Top;

		public int Order => 0;

		void OnRequestingClose(IClosableOverlay sender, EventArgs e) => Close();

		public void Close()
		{
			if (_Closed)
				return;
			_Closed = true;
			if (Content is IClosableOverlay closable)
				closable.RequestingClose -= OnRequestingClose;
			if (_Shown.TryGetValue(_Editor, out var shown) && shown == this)
				_Shown.Remove(_Editor);
			_Editor.RemoveEditorBar(this);
			Content.OnIsDisplayedChanged(false);
		}
	}
}

public static class EditorPopups
{
	/// <summary>
	/// Shows the content in a popup under the line of <paramref name="position"/> (the caret's line
	/// when null): content that can ask to be closed (IClosableOverlay) becomes the editor's
	/// line-attached overlay; other content is shown as the editor's overlay at its top edge.
	/// </summary>
	public static void ShowContentAsPopup(this AdvancedEditorPresenter editor, IOverlayContent content, DravidorDevTools.Editor.Coordinates.SourceCoordinates? position)
	{
		if (editor == null)
			throw new ArgumentNullException(nameof(editor));
		if (content is IClosableOverlay closable)
		{
			int line = position?.Line ?? editor.Document?.GetController().CaretPosition.Line ?? 0;
			editor.SetLineAttachedOverlay(closable, line);
		}
		else
			editor.ShowContentAsOverlay(OverlayPlacement.Default, content);
	}
}
