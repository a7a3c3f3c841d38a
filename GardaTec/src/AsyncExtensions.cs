using System;
using System.ComponentModel;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Status;

/// <summary>
/// Runs code when a deferred result completes. Completion is raised on the UI thread, so the
/// callbacks run there; a result that has already completed runs its callback at once. The
/// several names are the call forms that the debugger's clients use.
/// </summary>
public static class AsyncExtensions
{
	/// <summary>
	/// Calls the callback with the result once the operation completes, whether or not it failed.
	/// </summary>
	public static IDeferredResult<T> Then<T>(this IDeferredResult<T> source, Action<T> callback)
	{
		if (source == null)
			return null;
		if (source.IsCompleted)
		{
			callback(source.Result);
			return source;
		}
		EventHandler handler = null;
		handler = (s, e) =>
		{
			source.Completed -= handler;
			callback(source.Result);
		};
		source.Completed += handler;
		// A completion between the check above and the subscription is caught here.
		if (source.IsCompleted)
		{
			source.Completed -= handler;
			callback(source.Result);
		}
		return source;
	}

	public static IDeferredResult<T> WhenCompleted<T>(this IDeferredResult<T> source, Action<T> callback) => Then(source, callback);
	public static IDeferredResult<T> OnCompleted<T>(this IDeferredResult<T> source, Action<T> callback) => Then(source, callback);
	public static IDeferredResult<T> WithCallback<T>(this IDeferredResult<T> source, Action<T> callback) => Then(source, callback);
	public static IDeferredResult<T> AddHandler<T>(this IDeferredResult<T> source, Action<T> callback) => Then(source, callback);

	/// <summary>
	/// Calls the callback only when the operation completed without an error.
	/// </summary>
	public static IDeferredResult<T> ContinueWithSyncOnSuccess<T>(this IDeferredResult<T> source, Action<T> callback)
	{
		return Then(source, result =>
		{
			if (source.StatusMessage?.Type != StatusReportType.Error)
				callback(result);
		});
	}

	/// <summary>
	/// A deferred result that completes with the converted result of the source.
	/// </summary>
	public static IDeferredResult<TOut> Transform<TIn, TOut>(this IDeferredResult<TIn> source, Func<TIn, TOut> convert)
	{
		if (source == null)
			return null;
		var result = new TransformedResult<TIn, TOut>(source);
		Then(source, value => result.Complete(convert(value)));
		return result;
	}

	private class TransformedResult<TIn, TOut> : NotifyPropertyChangedImpl, IDeferredResult<TOut>
	{
		readonly IDeferredResult<TIn> _Source;
		TOut _Result;
		bool _IsCompleted;

		public TransformedResult(IDeferredResult<TIn> source)
		{
			_Source = source;
		}

		public TOut Result => _Result;
		public bool IsCompleted => _IsCompleted;
		public StatusReport StatusMessage => _Source.StatusMessage;
		public ProgressModel Progress => _Source.Progress;

		public event EventHandler Completed;
		public event EventHandler Finished;

		internal void Complete(TOut result)
		{
			_Result = result;
			_IsCompleted = true;
			OnPropertyChanged(nameof(Result));
			OnPropertyChanged(nameof(IsCompleted));
			Completed?.Invoke(this, EventArgs.Empty);
			Finished?.Invoke(this, EventArgs.Empty);
		}

		public void Cancel() => _Source.Cancel();

		public bool TryWait(int milliseconds) => _Source.TryWait(milliseconds) && _IsCompleted;
	}
}
