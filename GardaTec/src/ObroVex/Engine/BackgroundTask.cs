using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dravidor.Core.Tools;

namespace ObroVex.Engine
{
	/// <summary>
	/// Runs one background job at a time for a view model and publishes its status: the status the
	/// job was started with (or reports while it runs), an error status when it fails, and null once
	/// it has finished.
	/// </summary>
	public class BackgroundTask : NotifyPropertyChangedImpl
	{
		readonly UiDispatcher _Dispatcher;
		readonly object _Lock = new object();
		Job _Current;
		StatusReport _Status;

		public BackgroundTask(UiDispatcher dispatcher)
		{
			_Dispatcher = dispatcher;
		}

		/// <summary>
		/// The status shown for the job; it is changed on the UI thread.
		/// </summary>
		public StatusReport Status
		{
			get => _Status;
			private set
			{
				_Status = value;
				OnPropertyChanged(nameof(Status));
			}
		}

		/// <summary>
		/// Cancels the job that is running, if any, and starts this one.
		/// </summary>
		public void Start(Action<TaskContext> work, StatusReport status)
		{
			Job job;
			lock (_Lock)
			{
				_Current?.Cancel();
				_Current = job = new Job(this, work);
			}
			SetStatus(job, status);
			Task.Run(job.Run);
		}

		public void StartAndWaitAsync(Action<TaskContext> work, StatusReport status) => Start(work, status);

		/// <summary>
		/// Starts the job only when no job was started yet, so a caller that asks again while the
		/// first one runs does not start it twice.
		/// </summary>
		public void Defer(Action<TaskContext> work, StatusReport status)
		{
			lock (_Lock)
				if (_Current != null)
					return;
			Start(work, status);
		}

		public bool IsCompleted()
		{
			lock (_Lock)
				return _Current?.Done.IsSet ?? false;
		}

		/// <summary>
		/// Waits up to the given time for the current job; true when it has finished.
		/// </summary>
		public bool Wait(int milliseconds)
		{
			Job job;
			lock (_Lock)
				job = _Current;
			return job == null || job.Done.Wait(milliseconds);
		}

		void SetStatus(Job job, StatusReport status)
		{
			_Dispatcher.Schedule(() =>
			{
				// A replaced job no longer owns the status.
				if (job == _Current)
					Status = status;
			});
		}

		class Job : TaskContext
		{
			readonly BackgroundTask _Owner;
			readonly Action<TaskContext> _Work;
			readonly List<Action> _OnCancel = new List<Action>();
			bool _Cancelled;
			public readonly ManualResetEventSlim Done = new ManualResetEventSlim();

			public Job(BackgroundTask owner, Action<TaskContext> work)
			{
				_Owner = owner;
				_Work = work;
			}

			public UiDispatcher Dispatcher => _Owner._Dispatcher;

			public void Run()
			{
				StatusReport result = null;
				try
				{
					_Work(this);
				}
				catch (Exception ex)
				{
					result = new StatusReport(ex);
				}
				Done.Set();
				_Owner.SetStatus(this, result);
			}

			public void Cancel()
			{
				Action[] callbacks;
				lock (_OnCancel)
				{
					_Cancelled = true;
					callbacks = _OnCancel.ToArray();
				}
				foreach (var c in callbacks)
					c();
			}

			public bool WasCancelled() => _Cancelled;

			public IDisposable RegisterCancelCallback(Action onCancel, bool flag = false)
			{
				lock (_OnCancel)
				{
					if (!_Cancelled)
					{
						_OnCancel.Add(onCancel);
						return new DisposeHelper(() => { lock (_OnCancel) _OnCancel.Remove(onCancel); });
					}
				}
				if (flag)
					onCancel();
				return new DisposeHelper(() => { });
			}

			public void ReportProgress(StatusReport report) => _Owner.SetStatus(this, report);
		}
	}
}
