using System;
using System.Windows;
using System.Windows.Input;

namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// What the WPF debugger windows do around a user's action: show the wait cursor while it
	/// runs, and show an error it raised.
	/// </summary>
	public static class WpfToolWindowServices
	{
		extension(AppHost)
		{
			/// <summary>Runs the action with the wait cursor shown; an exception it throws is shown to the user.</summary>
			public static void RunWaitCursorTask(FrameworkElement owner, Action action)
			{
				var previous = Mouse.OverrideCursor;
				Mouse.OverrideCursor = Cursors.Wait;
				try
				{
					action();
				}
				catch (Exception ex)
				{
					AppHost.DisplayError(owner, ex);
				}
				finally
				{
					Mouse.OverrideCursor = previous;
				}
			}

			/// <summary>Shows the error in a message box over the window the element is in.</summary>
			public static void DisplayError(FrameworkElement owner, Exception exception)
			{
				if (exception == null)
					return;
				var window = owner == null ? null : Window.GetWindow(owner);
				if (window != null)
					MessageBox.Show(window, exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				else
					MessageBox.Show(exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
	}
}
