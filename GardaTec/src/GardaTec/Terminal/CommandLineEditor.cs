/*
 * Turns an editor into a one-line command prompt by catching keys before the editor handles them.
 * Enter, Escape, the up and down arrows, and Tab are each reported through the single RunCommand
 * event with a matching CommandLineEditorCommand and marked handled, so the editor does not act on
 * them. Subscribers switch on Command to run, clear, step through history or complete. Other keys
 * pass on untouched.
 */
using Dravidor.GUI.Portable.AdvancedEditor;
using System;

namespace GardaTec.Terminal
{
	public class CommandLineEditor : KeyRoutingEditorPresenter
	{
		public enum CommandLineEditorCommand
		{
			Run, ClearInput, PreviousCommand, NextCommand, CompleteCommand
		}

		public class SpecialCommandEventArgs : EventArgs
		{
			public CommandLineEditorCommand Command { get; }

			public SpecialCommandEventArgs(CommandLineEditorCommand command)
			{
				Command = command;
			}
		}

		public event EventHandler<SpecialCommandEventArgs> RunCommand;

		/// <summary>
		/// Single-line editor with no document: a line as high as its text, no scroll bars.
		/// </summary>
		public CommandLineEditor() : base(null, AdvancedEditorPresenterFlags.NoScrollBars | AdvancedEditorPresenterFlags.UseVisualLineDocumentWrapper)
		{
			ShowLineNumberBar = false;
			PreviewPortableKeyboardEvent += CommandLineEditor_PreviewPortableKeyboardEvent;
		}

		private void CommandLineEditor_PreviewPortableKeyboardEvent(object sender, KeyRoutingInfo e)
		{
			var keyDown = e as KeyRoutingInfo.KeyInfo;

			// Key events never reach the text-input check below, because this branch returns.
			if (keyDown != null)
			{
				switch (keyDown.KeyCode)
				{
					case Dravidor.ObjectSystem.Keyboard.PortableKeyCode.Enter:
						RunCommand?.Invoke(this, new SpecialCommandEventArgs(CommandLineEditorCommand.Run));
						e.SetEventHandling(true);
						break;
					case Dravidor.ObjectSystem.Keyboard.PortableKeyCode.Escape:
						RunCommand?.Invoke(this, new SpecialCommandEventArgs(CommandLineEditorCommand.ClearInput));
						e.SetEventHandling(true);
						break;
					case Dravidor.ObjectSystem.Keyboard.PortableKeyCode.UpArrow:
						RunCommand?.Invoke(this, new SpecialCommandEventArgs(CommandLineEditorCommand.PreviousCommand));
						e.SetEventHandling(true);
						break;
					case Dravidor.ObjectSystem.Keyboard.PortableKeyCode.DownArrow:
						RunCommand?.Invoke(this, new SpecialCommandEventArgs(CommandLineEditorCommand.NextCommand));
						e.SetEventHandling(true);
						break;
					case Dravidor.ObjectSystem.Keyboard.PortableKeyCode.Tab:
						RunCommand?.Invoke(this, new SpecialCommandEventArgs(CommandLineEditorCommand.CompleteCommand));
						e.SetEventHandling(true);
						break;
					default:
						break;
				}
				return;
			}

			var textInput = e as KeyRoutingInfo.TextInputEventArgs;

			// A carriage return that arrives as text input is treated like Enter, so it runs the
			// line instead of being inserted.
			if (textInput?.Characters == "\r")
			{
				RunCommand?.Invoke(this, new SpecialCommandEventArgs(CommandLineEditorCommand.Run));
				e.SetEventHandling(true);
			}
		}
	}
}
