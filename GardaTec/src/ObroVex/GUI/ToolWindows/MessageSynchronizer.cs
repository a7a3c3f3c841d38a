using System;

namespace ObroVex.GUI.ToolWindows
{
	/// <summary>
	/// The document a tool window shows the text of the selected chat message in; activating a
	/// message replaces the document's text with it.
	/// </summary>
	public class MessageSynchronizer
	{
		readonly UiDispatcher _Dispatcher;

		public MessageSynchronizer(object owner, UiDispatcher dispatcher, bool editable)
		{
			_Dispatcher = dispatcher;
			Document = new EditorDocument5(owner, new TextBuffer(""), false, null, null);
			Document.SetReadOnly(!editable);
		}

		public EditorDocument5 Document { get; }

		/// <summary>
		/// Shows the message: the text its reply buffer holds now, or its fixed text when it has no
		/// buffer.
		/// </summary>
		public void Activate(ContextSelection buffer, string text)
		{
			var shown = buffer?.GetText() ?? text ?? "";
			_Dispatcher.Schedule(() => Document.GetModel().ReplaceAll(shown));
		}
	}
}
