/*
 * Turns logging calls into LogEntry values and publishes them through EntryLogged, and sends
 * reported exceptions through ErrorLogged. Nothing is stored, so an entry raised with no handler
 * attached is dropped. The typed and scoped loggers are small wrappers. Each holds a source, and
 * the scoped one also holds a fixed enum kind, and both forward every call to the owning logger.
 */
using System;

public class DiagnosticsLogger : IHostShell, ChartTheme
{
	public bool IsEnabled
	{
		get { return isEnabled; }
		private set { isEnabled = value; }
	}

	/// <summary>
	/// Starts true, and only the private setter can change it. While it is false, the logger
	/// factories return null instead of a wrapper.
	/// </summary>
	private bool isEnabled = true;

	public DiagnosticsLogger()
	{
	}

	public event Action<LogEntry> EntryLogged;
	public event Action<Exception> ErrorLogged;

	public void Log<T>(ISystematicNode source, T payload, string message, LogFlags flags = default) where T : Enum
	{
		// Each entry is stamped with local time and has no exception. The enum payload is boxed
		// into the entry's object field.
		var entry = new LogEntry(source, payload, DateTime.Now, message, flags, null);
		EntryLogged?.Invoke(entry);
	}

	public void LogError(ISystematicNode source, string message, Exception exception, ErrorCategory category = default)
	{
		// The exception's string form is appended to the message, so for example "Save failed:
		// System.IO.IOException: ..." becomes the text. The entry has no payload and is flagged as
		// Error.
		var entry = new LogEntry(source, null, DateTime.Now, string.Format("{0}: {1}", message, exception), LogFlags.Error, exception);
		EntryLogged?.Invoke(entry);
	}

	public void ReportException(Exception exception)
	{
		// A cancellation is treated as a normal outcome, even when it is wrapped inside another
		// exception, so it never reaches ErrorLogged.
		if (ExceptionHelper.Unwrap(exception) is OperationCanceledException)
			return;
		ErrorLogged?.Invoke(exception);
	}

	public ChangeListener<T> CreateTypedLogger<T>(ISystematicNode source, T kind = default) where T : Enum
	{
		// Callers must handle a null result, which they get whenever logging is disabled.
		if (!IsEnabled)
			return null;
		return new EnumLogger<T>(source, this);
	}

	public ChartTheme CreateScopedLogger<T>(ISystematicNode source, T kind) where T : Enum
	{
		if (!IsEnabled)
			return null;
		return new ScopedLogger<T>(source, this, kind);
	}

	public void LogInfo(string message, LogSeverity severity = default)
	{
		// Logs with no source and ContextKind.None as the payload. The severity argument is not
		// passed on.
		Log<ContextKind>(null, ContextKind.None, message);
	}

	public void LogError(Exception exception, string message, ErrorCategory category = default)
	{
		LogError(null, message, exception, category);
	}

	public IOperationTimer StartTimer(string name, int timeout = -1, TimerOptions options = default)
	{
		// Always returns null, and ScopedLogger forwards to this method, so a scoped logger's
		// timer is null as well.
		return null;
	}

	public struct LogEntry
	{
		public ISystematicNode Source;
		public object Payload;
		public DateTime Timestamp;
		public string Message;
		public LogFlags Severity;
		public Exception Exception;

		public LogEntry(ISystematicNode source, object payload, DateTime timestamp, string message, LogFlags severity, Exception exception)
		{
			Source = source;
			Payload = payload;
			Timestamp = timestamp;
			Message = message;
			Severity = severity;
			Exception = exception;
		}

		public override string ToString()
		{
			return Message;
		}
	}

	private class EnumLogger<T> : ChangeListener<T> where T : Enum
	{
		private readonly ISystematicNode source;
		private DiagnosticsLogger owner;

		public EnumLogger(ISystematicNode source, DiagnosticsLogger owner)
		{
			this.source = source;
			this.owner = owner;
		}

		public void Log(T kind, string message)
		{
			owner.Log<T>(source, kind, message);
		}
	}

	private class ScopedLogger<T> : ChartTheme where T : Enum
	{
		private readonly ISystematicNode source;
		private DiagnosticsLogger owner;

		private readonly T kind;

		public ScopedLogger(ISystematicNode source, DiagnosticsLogger owner, T kind)
		{
			this.source = source;
			this.owner = owner;
			this.kind = kind;
		}

		/// <summary>
		/// Reports true on its own, whatever the owner's IsEnabled is.
		/// </summary>
		public bool IsEnabled
		{
			get { return true; }
		}

		public void LogError(Exception exception, string message, ErrorCategory category = default)
		{
			owner.LogError(source, message, exception, category);
		}

		public void LogInfo(string message, LogSeverity severity = default)
		{
			// Informational messages carry the scope's fixed kind as their payload.
			owner.Log<T>(source, kind, message);
		}

		public IOperationTimer StartTimer(string name, int timeout = -1, TimerOptions options = default)
		{
			return owner.StartTimer(name, timeout, options);
		}
	}
}
