using System;
using System.Collections.Generic;

/// <summary>
/// The cancellation signal of a background job. WasCancelled() tells whether the job was cancelled;
/// RegisterCancelCallback() registers a callback that runs when it is (at once, when the flag is set and the job
/// is already cancelled); Cancel() and Cancel() raise the signal once, running each callback once.
/// Jobs derive from it (or hold one) to implement CancelFlag and CancellationRegistration.
/// </summary>
public class BackgroundTaskBase : CancelFlag, CancellationRegistration
{
	readonly object _Lock = new object();
	List<Action> _Callbacks = new List<Action>();
	volatile bool _Cancelled;

	public bool IsCancelled => _Cancelled;

	public bool WasCancelled() => _Cancelled;

	/// <summary>True when the job was stopped: what a job checks before committing its result.</summary>
	public bool CheckIfStopped() => _Cancelled;

	public IDisposable RegisterCancelCallback(Action onCancel, bool flag = false)
	{
		if (onCancel == null)
			throw new ArgumentNullException(nameof(onCancel));
		lock (_Lock)
		{
			if (!_Cancelled)
			{
				_Callbacks.Add(onCancel);
				return new DisposeHelper(() => Unregister(onCancel));
			}
		}
		// Already cancelled: the flag asks for the callback to run now.
		if (flag)
			onCancel();
		return new DisposeHelper(null);
	}

	/// <summary>Raises the signal: the job should stop. Only the first call runs the callbacks.</summary>
	public void Cancel()
	{
		List<Action> callbacks;
		lock (_Lock)
		{
			if (_Cancelled)
				return;
			_Cancelled = true;
			callbacks = _Callbacks;
			_Callbacks = new List<Action>();
		}
		List<Exception> errors = null;
		foreach (var cb in callbacks)
		{
			try
			{
				cb();
			}
			catch (Exception ex)
			{
				(errors ??= new List<Exception>()).Add(ex);
			}
		}
		if (errors != null)
			throw new AggregateException(errors);
	}

	void Unregister(Action callback)
	{
		lock (_Lock)
			_Callbacks.Remove(callback);
	}
}
