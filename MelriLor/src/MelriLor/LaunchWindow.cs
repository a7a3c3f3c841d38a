using System;
using Avalonia.Controls.ApplicationLifetimes;

namespace MelriLor;

/// <summary>
/// The WPF window that the launcher hands to the IDE (EntryPoint.BackgroundInit's "Window"): the
/// IDE runs its start on this window's dispatcher, takes its icon for the main window and closes
/// it in place of the splash, so closing it closes the launcher's splash. Its assembly is the
/// program's, whose version the IDE shows.
/// </summary>
class LaunchWindow : System.Windows.Window
{
	readonly IClassicDesktopStyleApplicationLifetime _Lifetime;

	LaunchWindow(IClassicDesktopStyleApplicationLifetime lifetime)
	{
		_Lifetime = lifetime;
	}

	/// <summary>
	/// Creates the WPF application of the process, unless there is one, and the window, on the UI
	/// thread that Avalonia runs on. From then on the launcher's lifetime ends with the WPF
	/// application, not with the splash.
	/// </summary>
	public static object Create(IClassicDesktopStyleApplicationLifetime lifetime)
	{
		var application = System.Windows.Application.Current ?? new System.Windows.Application();
		if (lifetime != null)
		{
			lifetime.ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown;
			application.Exit += (sender, e) => lifetime.Shutdown(e.ApplicationExitCode);
		}
		return new LaunchWindow(lifetime);
	}

	protected override void OnClosed(EventArgs e)
	{
		base.OnClosed(e);
		_Lifetime?.MainWindow?.Close();
	}
}
