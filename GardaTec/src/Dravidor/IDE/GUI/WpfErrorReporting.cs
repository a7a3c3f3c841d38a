using System;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Error reporting for the WPF controls of the IDE (tool windows, overlays, presenters): an
/// exception caught in an event handler goes to the command node of the window or document
/// that hosts the control, found up the element tree (the element itself, or its DataContext,
/// being an ISystematicNode or IFocusAware). A control that is not hosted anywhere yet writes
/// the report to the trace log, or, for errors of a user action, shows a message box.
/// </summary>
public static class WpfErrorReporting
{
	/// <summary>
	/// The object that knows its command node: the nearest element, or element DataContext,
	/// that is a node or is focus-aware; null when there is none.
	/// </summary>
	public static object FindReportingSource(DependencyObject element)
	{
		for (var e = element; e != null; e = ParentOf(e))
		{
			if (IsSource(e))
				return e;
			if (e is FrameworkElement fe && IsSource(fe.DataContext))
				return fe.DataContext;
		}
		return null;
	}

	static bool IsSource(object o) => (o is ISystematicNode) || (o is IFocusAware fa && fa.SystematicNode != null);

	static DependencyObject ParentOf(DependencyObject e)
	{
		// Popups and adorners are not in the visual tree of their owner, so the logical parent
		// is tried when there is no visual one.
		DependencyObject parent = null;
		if (e is Visual || e is System.Windows.Media.Media3D.Visual3D)
			parent = VisualTreeHelper.GetParent(e);
		return parent ?? LogicalTreeHelper.GetParent(e);
	}

	/// <summary>Logs an exception that the control recovered from.</summary>
	public static void ReportError(this DependencyObject control, Exception exception)
	{
		if (exception == null)
			return;
		var source = FindReportingSource(control);
		if (source != null)
			ErrorReporter.ReportException(source, exception);
		else
			System.Diagnostics.Trace.TraceError("{0}: {1}", control?.GetType().Name, exception);
	}

	/// <summary>Runs an action of the control and logs what it throws.</summary>
	public static void ReportError(this DependencyObject control, Action action)
	{
		try
		{
			action?.Invoke();
		}
		catch (Exception ex)
		{
			control.ReportError(ex);
		}
	}

	/// <summary>Same as ReportError: logs an exception that the control recovered from.</summary>
	public static void ReportException(this DependencyObject control, Exception exception) => control.ReportError(exception);

	/// <summary>
	/// Shows an exception of a user action (a click, a key) to the user through the shell of
	/// the hosting window; a control outside any shell shows it in a message box.
	/// </summary>
	public static void ShowErrorMessage(this DependencyObject control, Exception exception)
	{
		if (exception == null)
			return;
		var source = FindReportingSource(control);
		if (source != null)
		{
			ErrorReporter.ShowError(source, exception);
			return;
		}

		var owner = control == null ? null : Window.GetWindow(control);
		if (owner != null)
			MessageBox.Show(owner, exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
		else
			MessageBox.Show(exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
	}

	/// <summary>Same as ShowErrorMessage.</summary>
	public static void ShowError(this DependencyObject control, Exception exception) => control.ShowErrorMessage(exception);
}
