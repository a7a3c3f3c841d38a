using System;
using Dravidor.ObjectSystem;

/// <summary>
/// Reports status and errors on behalf of an object of the command tree (a document, a tool window,
/// a service) to the shell of that tree, and creates the nodes that such objects live in.
/// </summary>
public static class ErrorReporter
{
	/// <summary>
	/// The node of the source: the source itself, or for a view, the node of its data context or
	/// of the nearest parent view whose data context has one.
	/// </summary>
	static ISystematicNode NodeOf(object source)
	{
		for (object o = source; o != null; o = ParentOf(o))
		{
			var node = DirectNodeOf(o) ?? DirectNodeOf(DataContextOf(o));
			if (node != null)
				return node;
		}
		return null;
	}

	static ISystematicNode DirectNodeOf(object o) => o as ISystematicNode ?? (o as IFocusAware)?.SystematicNode;

	// The WPF types are named only in these two methods, so a source that is a node itself never loads WPF.
	static object DataContextOf(object view) => (view as System.Windows.FrameworkElement)?.DataContext ?? (view as Avalonia.StyledElement)?.DataContext;

	static object ParentOf(object view)
	{
		if (view is System.Windows.DependencyObject d)
			return (d as System.Windows.FrameworkElement)?.Parent ?? (d is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(d) : null);
		return (view as Avalonia.StyledElement)?.Parent;
	}

	static IHostShell ShellOf(ISystematicNode node) => node?.GetRunner()?.Shell;

	/// <summary>
	/// Raises a status report of the source, tagged with a category, in the log of its shell.
	/// A source outside any command tree has nowhere to report to.
	/// </summary>
	public static void ReportStatus<T>(object source, T category, string message, LogFlags flags) where T : Enum
	{
		var node = NodeOf(source);
		ShellOf(node)?.Log(node, category, message, flags);
	}

	/// <summary>
	/// Logs an exception that the source recovered from, with what it was doing.
	/// </summary>
	public static void ReportException(object source, Exception exception, string message = null)
	{
		var node = NodeOf(source);
		ShellOf(node)?.LogError(node, message ?? exception?.Message, exception, ErrorCategory.General);
	}

	/// <summary>Shows an exception of a user action to the user, through the shell of the source.</summary>
	/// <remarks>A source outside any command tree shows it through the application's host, so no error of a user action is lost.</remarks>
	public static void ShowError(object source, Exception exception)
	{
		var shell = ShellOf(NodeOf(source));
		if (shell != null)
			shell.ReportException(exception);
		else
			AppHost.FindHost(source as Avalonia.Controls.Control, true)?.ReportException(exception);
	}

	public static SystematicScope CreateChild(SystematicScope parent, string name) => parent.AddChild(name);

	/// <summary>A node for one object under a group of command targets, keyed by name.</summary>
	public static SystematicScope CreateChild(ICommandGroup group, string key) => group.AddChild(key);

	/// <summary>
	/// Registers the commands of a target in the command scope of the node (the nearest one up
	/// the tree), so that their key bindings reach them. Disposing the result takes them out;
	/// null when the node is in no command scope.
	/// </summary>
	public static ITargetRegistration RegisterCommandTarget(ISystematicNode node, ISystematicCommandTarget target, CommandFlags flags)
	{
		for (var n = node; n != null; n = n.GetParent())
			if (n is CommandNode cn && cn.Owner is CommandScope scope)
				return scope.Register(node, target, flags);
		return null;
	}

	/// <summary>The context that the commands of the source's node are invoked with when code (not a key or a menu) runs them.</summary>
	public static CommandContext2 CreateContext(object source)
	{
		var node = NodeOf(source);
		return node?.GetRunner()?.CreateContext(new CommandContextInfo(node, null));
	}

	/// <summary>
	/// A logger whose messages are the source's status reports, tagged with a value of T (kind for
	/// its plain messages); it serves both as a ChangeListener and as a ChartTheme.
	/// </summary>
	public static SourceLogger<T> CreateLogger<T>(object source, T kind) where T : Enum => new SourceLogger<T>(source, kind);

	/// <summary>Times an operation until the result is disposed, and logs how long it took when timing is enabled.</summary>
	public static IDisposable TimeOperation(object source, ToggleSetting timing, string operation) => new OperationTimer(source, timing, operation);

	public sealed class SourceLogger<T> : ChangeListener<T>, ChartTheme where T : Enum
	{
		readonly object _Source;
		readonly T _Kind;

		public SourceLogger(object source, T kind)
		{
			_Source = source;
			_Kind = kind;
		}

		public void Log(T kind, string message) => ReportStatus(_Source, kind, message, LogFlags.None);

		public bool IsEnabled => true;

		public void LogError(Exception exception, string message, ErrorCategory category = default) => ReportException(_Source, exception, message);

		public void LogInfo(string message, LogSeverity severity = default)
			=> ReportStatus(_Source, _Kind, message, severity == LogSeverity.Error ? LogFlags.Error : severity == LogSeverity.Warning ? LogFlags.Warning : LogFlags.None);

		/// <summary>Logs how long the named operation took once the result is disposed (and that it ran late, past a timeout given in milliseconds).</summary>
		public IOperationTimer StartTimer(string name, int timeout = -1, TimerOptions options = default) => new LoggedTimer(this, name, timeout);

		sealed class LoggedTimer : IOperationTimer
		{
			readonly SourceLogger<T> _Logger;
			readonly string _Name;
			readonly int _Timeout;
			readonly System.Diagnostics.Stopwatch _Watch = System.Diagnostics.Stopwatch.StartNew();

			public LoggedTimer(SourceLogger<T> logger, string name, int timeout)
			{
				_Logger = logger;
				_Name = name;
				_Timeout = timeout;
			}

			public void Dispose()
			{
				if (!_Watch.IsRunning)
					return;
				_Watch.Stop();
				bool late = _Timeout >= 0 && _Watch.ElapsedMilliseconds > _Timeout;
				_Logger.LogInfo($"{_Name}: {_Watch.ElapsedMilliseconds} msec", late ? LogSeverity.Warning : LogSeverity.Info);
			}
		}
	}

	sealed class OperationTimer : IDisposable
	{
		readonly object _Source;
		readonly ToggleSetting _Timing;
		readonly string _Operation;
		readonly System.Diagnostics.Stopwatch _Watch = System.Diagnostics.Stopwatch.StartNew();

		public OperationTimer(object source, ToggleSetting timing, string operation)
		{
			_Source = source;
			_Timing = timing;
			_Operation = operation;
		}

		public void Dispose()
		{
			if (_Timing == ToggleSetting.Enabled && _Watch.IsRunning)
			{
				_Watch.Stop();
				ReportStatus(_Source, _Timing, $"{_Operation}: {_Watch.ElapsedMilliseconds} msec", LogFlags.None);
			}
		}
	}
}
