/*
 * Runs one operation and reports how it ended to a completion callback. Run stores the operation's
 * result and records start and end times, setting the end time even when the operation throws.
 * Fail reports the error, the stored result and the coordinate mapper. Release completes the token
 * and reports success. State is DockEdge.Left while running, Top after Fail and Right after
 * Release. Dispose disposes the mapper.
 */
using System;

internal class TrackedOperation<T1> : IReleasable, IDisposable
{ 
	public readonly SourceDocument Host;
	private readonly IOperation<T1> operation;
	private readonly CoordinateMapper coordinateMapper;
	private readonly Action<OperationCompletedArgs> onCompleted;

	private DockEdge state;
	public DockEdge State { get => state; private set => state = value; }
	private OperationTiming timing;
	private readonly OperationToken token;
	public bool IsCancelled => token.IsCancellationRequested;


	public TrackedOperation(SourceDocument host, UiDispatcher dispatcher, IOperation<T1> operation, CoordinateMapper coordinateMapper, Action<OperationCompletedArgs> onCompleted)
	{
		this.token = new OperationToken(dispatcher);
		this.Host = host;
		this.operation = operation;
		this.coordinateMapper = coordinateMapper;
		this.onCompleted = onCompleted;
	}
	private T1 result;
	public void Run()
	{
		State = DockEdge.Left;
		try
		{
			// The end time is set in finally, so a throwing operation still has timing. The
			// exception propagates to the caller.
			timing.StartTime = DateTime.Now;
			this.result = operation.Run(token);
		}
		finally
		{
			timing.EndTime = DateTime.Now;
		}
	}

	public void Fail(Exception error)
	{
		State = DockEdge.Top;
		this.onCompleted?.Invoke(new OperationCompletedArgs(this, error, result, this.coordinateMapper));
	}

	public void Release()
	{
		// Completing cancels the token's signal, so IsCancelled reads true after a release.
		token.Complete();
		State = DockEdge.Right;
		this.onCompleted?.Invoke(new OperationCompletedArgs(this));
	}

	public OperationTiming GetTiming()
	{
		return timing;
	}

	public void Dispose()
	{
		this.coordinateMapper.Dispose();
	}


	/// <summary>
	/// Gives the operation its dispatcher and a cancellation signal. Progress reports are ignored.
	/// </summary>
	private class OperationToken : TaskContext, CancellationRegistration, CancelFlag 
	{
		private readonly UiDispatcher dispatcher;
		private BackgroundTaskBase signal = new BackgroundTaskBase();

		public OperationToken(UiDispatcher dispatcher)
		{
			this.dispatcher = dispatcher;
		}

		public UiDispatcher Dispatcher
		{
			get
			{
				return this.dispatcher;
			}
		}

		public bool IsCancellationRequested { get => signal.WasCancelled(); }

		public bool WasCancelled() => IsCancellationRequested;

		public void ReportProgress(StatusReport report)
		{
		}

		public IDisposable RegisterCancelCallback(Action callback, bool flag = false)
		{
			return this.signal.RegisterCancelCallback(callback, flag);
		}

		public void Complete()
		{
			this.signal.Cancel();
		}
	}

	public class OperationCompletedArgs
	{
		private readonly TrackedOperation<T1> operation;
		private readonly bool succeeded;
		private readonly Exception error;
		private readonly T1 result;
		private readonly CoordinateMapper coordinateMapper;

		public OperationCompletedArgs(TrackedOperation<T1> operation, Exception error, T1 result, CoordinateMapper coordinateMapper)
		{
			this.operation = operation;
			this.error = error;
			this.result = result;
			this.coordinateMapper = coordinateMapper;
		}
		public OperationCompletedArgs(TrackedOperation<T1> operation)
		{
			this.operation = operation;
			succeeded = true;
		}
		public TrackedOperation<T1> Operation { get => operation; }
		public bool Succeeded { get => succeeded; }
		public Exception Error { get => error; }
		public T1 Result { get => result; }

		public CoordinateMapper Mapper { get => coordinateMapper; }

	}
}
internal struct OperationTiming
{
	public DateTime StartTime;
	public DateTime EndTime;

	/// <summary>
	/// A default-constructed struct has both times at MinValue. Example: an operation still running
	/// has no EndTime, so this is false.
	/// </summary>
	public bool HasCompleted => StartTime != System.DateTime.MinValue && EndTime != System.DateTime.MinValue;

	public double ElapsedMilliseconds
	{
		get
		{
			return (EndTime - StartTime).TotalMilliseconds;
		}
	}

	/// <summary>
	/// Milliseconds from EndTime to now. It is only meaningful once EndTime is set.
	/// </summary>
	public double TimeSinceEnd
	{
		get
		{
			return (DateTime.Now - EndTime).TotalMilliseconds;
		}
	}
}
