using System;
using Dravidor.ObjectSystem;

/// <summary>
/// Runs the command bound to a keyboard shortcut among the commands of one window's command
/// targets; created by the window's command scope. True when a command took the shortcut.
/// </summary>
public interface KeyboardShortcutSink : IDisposable
{
	bool TryHandleShortcut(ICommandArgs shortcut);

	bool CheckNativeKeyboardInputMatch(ICommandArgs shortcut);
}
