/*
 * Avalonia control whose two button handlers send debugger commands to the wrapped
 * ExceptionModelProcess and show any failure as an error message.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using GardaTec.Debugging.Instrumentation;
using GardaTec.IDE.Debugging;
using GardaTec.IDE.Debugging.DebugSessionToolWindows;

namespace GardaTec.Debugging.FallbackDocuments;

public partial class ContextlessExceptionModelPresenter : UserControl
{
	public ContextlessExceptionModelPresenter(ExceptionModelProcess model)
	{
		// Model is assigned before InitializeComponent, so it is already set while the markup
		// loads.
		Model = model;
		InitializeComponent();
	}

	public ExceptionModelProcess Model { get; }

	void RunCommand(DebuggerCommand command)
	{
		// Every exception is caught here, so a failing command never escapes the click handler.
		try
		{
			Model.Execute(command);
		}
		catch (System.Exception ex)
		{
			ErrorMessages.ShowBadErrorMessage(this, ex);
		}
	}

	void ViewSession_Click(object? sender, RoutedEventArgs e)
	{
		RunCommand(DebuggerCommand.ViewSessions);
	}

	void StopDebugging_Click(object? sender, RoutedEventArgs e)
	{
		RunCommand(DebuggerCommand.Stop);
	}
}
