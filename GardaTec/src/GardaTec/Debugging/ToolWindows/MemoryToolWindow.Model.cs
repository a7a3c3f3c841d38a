using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GardaTec.Debugging.ToolWindows
{
	// The fields of the memory window's model (its constructor is in MemoryToolWindow.cs, as the
	// workbench calls it: `new MemoryToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows, _Controller.CreateWatchSettings())`).
	public partial class MemoryToolWindow
	{
		public partial class ModelImpl
		{
			internal readonly AppHost _GUIService;
			readonly DebuggerSession _Debugger;
			readonly MemoryToolWindow _Control;
			readonly ITimeFormatter _InnerDocument;
			string _AddressText;
		}
	}

	/// <summary>
	/// The memory window's view of its hex document: the rows of memory as text (address, words,
	/// characters) in a fixed-width font, read-only. Ctrl+PageUp/PageDown (or the wheel at the
	/// first or last row) moves to lower or higher addresses.
	/// </summary>
	public class DebugMemoryEditor : TextBox
	{
		HexEditorDocument _Document;
		bool _RefreshPending;

		public DebugMemoryEditor()
		{
			IsReadOnly = true;
			IsReadOnlyCaretVisible = true;
			AcceptsReturn = true;
			FontFamily = new FontFamily("Consolas, Courier New");
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			TextWrapping = TextWrapping.NoWrap;
		}

		/// <summary>The document shown; its text is shown again whenever it changes.</summary>
		public HexEditorDocument Document
		{
			get => _Document;
			set
			{
				if (_Document != null)
					_Document.Changed -= OnDocumentChanged;
				_Document = value;
				if (_Document != null)
					_Document.Changed += OnDocumentChanged;
				RefreshText();
			}
		}

		/// <summary>Moves the keyboard focus to the memory rows.</summary>
		public void FocusOnTextArea() => Focus();

		void OnDocumentChanged(object sender, EventArgs e)
		{
			// The document changes when memory arrives, which may be on another thread; the text is
			// shown once per burst of changes.
			if (_RefreshPending)
				return;
			_RefreshPending = true;
			Dispatcher.BeginInvoke(new Action(() =>
			{
				_RefreshPending = false;
				RefreshText();
			}));
		}

		void RefreshText()
		{
			int caret = CaretIndex;
			double offset = VerticalOffset;
			Text = _Document?.GetText() ?? "";
			CaretIndex = Math.Min(caret, Text.Length);
			ScrollToVerticalOffset(offset);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			if (_Document != null && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && (e.Key == Key.PageUp || e.Key == Key.PageDown))
			{
				_Document.Scroll((e.Key == Key.PageUp ? -1 : 1) * Math.Max(1, _Document.RowsShown / 2));
				e.Handled = true;
				return;
			}
			base.OnPreviewKeyDown(e);
		}

		protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
		{
			// At the top or the bottom of the rows shown, the wheel moves the window of memory itself.
			if (_Document != null && ((e.Delta > 0 && VerticalOffset <= 0) || (e.Delta < 0 && VerticalOffset + ViewportHeight >= ExtentHeight - 1)))
			{
				_Document.Scroll(e.Delta > 0 ? -4 : 4);
				e.Handled = true;
				return;
			}
			base.OnPreviewMouseWheel(e);
		}
	}
}
