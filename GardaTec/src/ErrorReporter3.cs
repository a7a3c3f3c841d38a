using System;
using Dravidor.GUI.Portable.FileManagement;

/// <summary>
/// The services of the application that hosts a view (WPF or Avalonia): the host that reports
/// its errors, its file dialogs and its theme. A view that is not (yet) in an Avalonia window of a
/// host, such as a WPF view, reaches the application's last host.
/// </summary>
public class ErrorReporter3
{
	readonly object _Control;

	public ErrorReporter3(object control)
	{
		_Control = control;
	}

	public AppHost GetReporter() => AppHost.FindHost(_Control as Avalonia.Controls.Control, true);

	/// <summary>Reports the exception to the user through the host (ReportError, ShowError, Notify and RegisterError are this).</summary>
	public void ReportException(Exception ex) => GetReporter()?.ReportException(ex);

	/// <summary>Asks the user for a file as the options say; null when cancelled or without a host.</summary>
	public string QueryFileName(FileDialogOptions options)
	{
		var host = GetReporter();
		return host == null ? null : new AppServices(host).QueryFileName(options);
	}

	/// <summary>The theme and dispatcher of the Avalonia window that hosts the view, or null.</summary>
	public GardaTec.Terminal.GUIServiceLocator.Services TryGetThemeHost() => _Control is Avalonia.Controls.Control c ? new GardaTec.Terminal.GUIServiceLocator(c).TryGetServices() : null;
}
