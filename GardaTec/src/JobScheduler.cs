using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>A job of a JobScheduler: it runs on the scheduler's worker thread and may finish on the UI thread.</summary>
public interface BackgroundJob : IDisposable
{
	void Run(JobRunContext context);

	/// <summary>After Run, CompleteFromGUIThread is to be called on the UI thread.</summary>
	bool NeedsGUIThreadCompletion { get; }

	void CompleteFromGUIThread();
}

/// <summary>What a running job checks: whether it was cancelled (CheckPoint throws then).</summary>
public class JobRunContext : CancelFlag
{
	volatile bool _Cancelled;

	public bool IsCancellationRequested() => _Cancelled;

	public bool WasCancelled() => _Cancelled;

	/// <summary>Throws OperationCanceledException when the job was cancelled.</summary>
	public void CheckPoint()
	{
		if (_Cancelled)
			throw new OperationCanceledException();
	}

	internal void Cancel() => _Cancelled = true;
}

/// <summary>
/// Runs background jobs one at a time on a worker thread: the queued job of the highest priority
/// first (in the order they were added within a priority). A job that needs it finishes on the UI
/// thread after its run; every job is disposed once done (or dropped). A failing job is reported
/// and the next one runs.
/// </summary>
public class JobScheduler : IDisposable
{
	public enum JobPriority
	{
		Background = 0,
		Normal = 1,
		Interactive = 2,
	}

	readonly UiDispatcher _Dispatcher;
	readonly object _Lock = new object();
	readonly List<(BackgroundJob Job, JobPriority Priority)> _Queue = new List<(BackgroundJob, JobPriority)>();
	JobRunContext _Running;
	bool _WorkerActive, _Disposed;

	public JobScheduler(UiDispatcher dispatcher)
	{
		_Dispatcher = dispatcher;
	}

	/// <summary>Raised (on the worker thread) when a job fails.</summary>
	public event EventHandler<Exception> JobFailed;

	public void AddJob(BackgroundJob job, JobPriority priority)
	{
		if (job == null)
			throw new ArgumentNullException(nameof(job));
		lock (_Lock)
		{
			if (_Disposed)
				throw new ObjectDisposedException(nameof(JobScheduler));
			int index = _Queue.FindIndex(q => q.Priority < priority);
			_Queue.Insert(index < 0 ? _Queue.Count : index, (job, priority));
			if (_WorkerActive)
				return;
			_WorkerActive = true;
		}
		new Thread(Work) { IsBackground = true, Name = "Background jobs" }.Start();
	}

	/// <summary>Cancels the running job and drops the queued ones.</summary>
	public void CancelAll()
	{
		List<BackgroundJob> dropped;
		lock (_Lock)
		{
			_Running?.Cancel();
			dropped = _Queue.ConvertAll(q => q.Job);
			_Queue.Clear();
		}
		foreach (var job in dropped)
			job.Dispose();
	}

	void Work()
	{
		while (true)
		{
			BackgroundJob job;
			JobRunContext context;
			lock (_Lock)
			{
				if (_Queue.Count == 0 || _Disposed)
				{
					_WorkerActive = false;
					_Running = null;
					return;
				}
				job = _Queue[0].Job;
				_Queue.RemoveAt(0);
				_Running = context = new JobRunContext();
			}

			bool completed = false;
			try
			{
				job.Run(context);
				completed = !context.IsCancellationRequested();
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				JobFailed?.Invoke(this, ex);
			}

			if (completed && job.NeedsGUIThreadCompletion && _Dispatcher != null)
				_Dispatcher.Schedule(() =>
				{
					try
					{
						job.CompleteFromGUIThread();
					}
					finally
					{
						job.Dispose();
					}
				});
			else
				job.Dispose();
		}
	}

	public void Dispose()
	{
		CancelAll();
		lock (_Lock)
			_Disposed = true;
	}
}
