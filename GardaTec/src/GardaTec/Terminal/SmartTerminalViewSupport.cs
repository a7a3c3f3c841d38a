using System;
using Avalonia.Controls;
using Avalonia.Input;
using Dravidor.GUI.Portable.Abstractions;

namespace GardaTec.Terminal
{
	/// <summary>The small helpers the terminal's Avalonia views use around their event handlers.</summary>
	static class SmartTerminalViewSupport
	{
		/// <summary>Shows an exception of a user action through the program that hosts the control.</summary>
		public static void ProcessUnhandledException(this Control control, Exception ex) => AppHost.ReportException(control, ex);

		/// <summary>
		/// The program that hosts the control: the host of its window, or, unless only a graphical
		/// host will do, the application's last host (for a view not shown in a window yet).
		/// </summary>
		public static AppHost TryFindGraphicalHostOrHostlessContext(this Control control, bool graphicalOnly) => AppHost.FindHost(control, !graphicalOnly);

		/// <summary>Shows an exception to the user through the program that hosts the control.</summary>
		public static void ShowGenericExceptionBox(this Control control, Exception ex) => control.TryFindGraphicalHostOrHostlessContext(false)?.ReportException(ex);

		/// <summary>Runs an action on the control; an exception is shown to the user instead of leaving the event handler.</summary>
		public static void Try<T>(this T control, Action<T> action) where T : Control
		{
			try
			{
				action(control);
			}
			catch (Exception ex)
			{
				AppHost.ReportException(control, ex);
			}
		}

		/// <summary>Calls back with true when the control becomes effectively visible and false when it stops being so.</summary>
		public static IDisposable MonitorVisibility(this Control control, Action<bool> onChanged) => PortableSimpleControl.MonitorVisibility(control, onChanged);

		/// <summary>The key of a key event, as the terminal and its shortcuts compare it.</summary>
		public static KeyRoutingInfo.KeyInfo ToCachedEvent(this KeyEventArgs e) => KeyRoutingInfo.KeyInfo.FromEvent(e);
	}
}
