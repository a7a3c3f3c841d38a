using System;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.Core.Tools;

/// <summary>
/// Tells background work whether it was cancelled.
/// </summary>
public interface CancelFlag
{
	bool WasCancelled();
}

/// <summary>
/// Runs a callback when the work is cancelled; disposing the returned object removes it. With
/// the flag, a callback registered after the cancellation runs at once.
/// </summary>
public interface CancellationRegistration
{
	IDisposable RegisterCancelCallback(Action onCancel, bool flag = false);
}

/// <summary>
/// What a background job is given: the cancellation it must honour, a way to report its status
/// (ReportProgress), and the dispatcher of the UI thread that its results go back to.
/// </summary>
public interface TaskContext : CancelFlag, CancellationRegistration
{
	ActionScheduler Dispatcher { get; }
	void ReportProgress(StatusReport report);
}
