using System;
using System.Reflection;

/// <summary>
/// A logger of one part of the IDE.
/// </summary>
public interface ChartTheme
{
	bool IsEnabled { get; }
	void LogError(Exception exception, string message, ErrorCategory category = default);
	void LogInfo(string message, LogSeverity severity = default);
	IOperationTimer StartTimer(string name, int timeout = -1, TimerOptions options = default);
}

/// <summary>
/// A logger of messages tagged with a value of T.
/// </summary>
public interface ChangeListener<T> where T : Enum
{
	void Log(T kind, string message);
}

public enum ErrorCategory
{
	General = 0,
}

public enum LogSeverity
{
	Info = 0,
	Warning = 1,
	Error = 2,
}

/// <summary>
/// Times an operation until it is disposed.
/// </summary>
public interface IOperationTimer : IDisposable
{
}

[Flags]
public enum TimerOptions
{
	None = 0,
}

public static class ExceptionHelper
{
	/// <summary>
	/// The exception that a reflection call or a task wrapped, so a cancellation thrown inside a
	/// command still reads as one.
	/// </summary>
	public static Exception Unwrap(Exception exception)
	{
		while (exception is TargetInvocationException || (exception is AggregateException ae && ae.InnerExceptions.Count == 1))
		{
			if (exception.InnerException == null)
				break;
			exception = exception.InnerException;
		}
		return exception;
	}
}
