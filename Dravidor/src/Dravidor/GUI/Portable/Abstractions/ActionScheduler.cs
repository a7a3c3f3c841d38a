using System;
using System.Collections.Generic;
using System.Threading;
using Dravidor.Core.Tasks;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Status;

namespace Dravidor.GUI.Portable.Abstractions
{
    /// <summary>
    /// Runs actions on the UI thread: Schedule runs at once when already on it, Async always
    /// queues. Subclasses bind it to a dispatcher.
    /// </summary>
    public abstract class ActionScheduler
    {
        public abstract bool IsOnUiThread { get; }

        protected abstract void PostAction(Action callback, DispatcherPriorityValue priority);

        protected abstract object Invoke(Func<object> callback);

        public abstract ITimerControl CreateTimer(double ms, EventHandler handler, bool periodic = true);

        public void Schedule(Action action)
        {
            if (IsOnUiThread)
                action();
            else
                PostAction(action, DispatcherPriorityValue.Normal);
        }

        /// <summary>
        /// Runs at once on the UI thread, unless the priority is DoNotInline; from another thread,
        /// queues at the given priority.
        /// </summary>
        public void Schedule(Action action, DispatcherPriorityValue priority)
        {
            if (IsOnUiThread && priority != DispatcherPriorityValue.DoNotInline)
                action();
            else
                PostAction(action, priority);
        }

        public void Async(Action action, DispatcherPriorityValue priority) => PostAction(action, priority);

        /// <summary>Runs the function on the UI thread, waits for it and returns its value.</summary>
        public T Invoke<T>(Func<T> callback) => (T)Invoke(() => (object)callback());

        /// <summary>Runs the action on the UI thread and waits for it (at once when already there).</summary>
        public void Invoke(Action action) => Invoke(() =>
        {
            action();
            return null;
        });

        /// <summary>
        /// Runs <paramref name="work"/> on a thread of its own and then, on the UI thread, the
        /// completer with the task (the work's TaskContext), the result and the exception the work
        /// threw (null when it returned). A cancelled task calls no completer.
        /// </summary>
        public IRunningTask RunBackgroundTaskWithInvokedCompleter<T>(Func<TaskContext, T> work, Action<TaskContext, T, Exception> completer, StatusReport initialStatus = null)
        {
            var task = new InvokedTask<T>(this, work, completer, initialStatus);
            task.Start();
            return task;
        }

        /// <summary>As above, with the result going to <paramref name="completed"/> and an exception to <paramref name="failed"/>.</summary>
        public IRunningTask RunBackgroundTaskWithInvokedCompleter<T>(Func<TaskContext, T> work, Action<T> completed, Action<Exception> failed)
            => RunBackgroundTaskWithInvokedCompleter<T>(work, (context, result, error) =>
            {
                if (error == null)
                    completed?.Invoke(result);
                else
                    failed?.Invoke(error);
            });

        /// <summary>
        /// Runs <paramref name="work"/> on a thread of its own, with the returned task as its
        /// TaskContext; nothing runs on the UI thread afterwards, except that an exception of the
        /// work is reported by the application host.
        /// </summary>
        public IRunningTask InvokeBackground(Action<TaskContext> work, StatusReport initialStatus = null)
            => RunBackgroundTaskWithInvokedCompleter<object>(context =>
            {
                work(context);
                return null;
            }, (context, result, error) =>
            {
                if (error != null)
                    AppHost.ReportUnhandled(error);
            }, initialStatus);

        /// <summary>The work and completer of RunBackgroundTaskWithInvokedCompleter; its status reports drive its Progress.</summary>
        sealed class InvokedTask<T> : WorkItem, IRunningTask
        {
            readonly Func<TaskContext, T> _Work;
            readonly Action<TaskContext, T, Exception> _Completer;
            readonly ManualResetEventSlim _Done = new ManualResetEventSlim();

            public InvokedTask(ActionScheduler dispatcher, Func<TaskContext, T> work, Action<TaskContext, T, Exception> completer, StatusReport initialStatus)
                : base(dispatcher)
            {
                _Work = work;
                _Completer = completer;
                if (initialStatus != null)
                    ReportStatus(initialStatus);
            }

            public ProgressModel Progress { get; } = new ProgressModel(null);
            public bool IsCompleted => _Done.IsSet;
            public event EventHandler Finished;

            public bool TryWait(int milliseconds) => _Done.Wait(milliseconds);

            protected override void Execute()
            {
                T result;
                try
                {
                    result = _Work(this);
                }
                finally
                {
                    _Done.Set();
                }
                RunOnMainThread(() => Complete(result, null));
            }

            protected override void OnStatus(StatusReport status)
            {
                base.OnStatus(status);
                Dispatcher.Schedule(() => Progress.SetProgress(status?.Progress ?? -1, status?.Text));
            }

            protected override void OnFailed(Exception ex)
            {
                base.OnFailed(ex);
                Complete(default, ex);
            }

            void Complete(T result, Exception error)
            {
                _Completer?.Invoke(this, result, error);
                Progress.Finish(error == null ? null : StatusMessage);
                Finished?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Throws unless called on the UI thread.</summary>
        public void VerifyAccess()
        {
            if (!IsOnUiThread)
                throw new InvalidOperationException("This can only be done on the UI thread.");
        }

        /// <summary>
        /// A unit of work that Start runs on a thread of its own. It reports its status (kept in
        /// StatusMessage) and can be cancelled. What must touch the UI goes to the scheduler: the
        /// actions given to RunOnMainThread and, when Execute throws, OnFailed run on the UI thread
        /// once Execute has returned (IsRunning is false by then). A cancelled item hands nothing
        /// more to the UI thread.
        /// </summary>
        public abstract class WorkItem : TaskContext
        {
            readonly ActionScheduler _Dispatcher;
            readonly List<Action> _OnCancel = new List<Action>();
            readonly List<Action> _MainThreadActions = new List<Action>();
            volatile bool _Running, _Cancelled;
            volatile StatusReport _Status;

            protected WorkItem(ActionScheduler dispatcher)
            {
                _Dispatcher = dispatcher;
            }

            public ActionScheduler Dispatcher => _Dispatcher;

            public ActionScheduler GetDispatcher() => _Dispatcher;

            public bool IsRunning => _Running;

            public StatusReport StatusMessage => _Status;

            protected abstract void Execute();

            public void Start()
            {
                lock (_MainThreadActions)
                {
                    if (_Running)
                        throw new InvalidOperationException("The work is already running.");
                    _Running = true;
                }
                new Thread(Run) { IsBackground = true, Name = GetType().Name }.Start();
            }

            void Run()
            {
                Exception error = null;
                try
                {
                    Execute();
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                Action[] actions;
                lock (_MainThreadActions)
                {
                    actions = _MainThreadActions.ToArray();
                    _MainThreadActions.Clear();
                    _Running = false;
                }
                if (actions.Length > 0 || error != null)
                    _Dispatcher.Async(() => Finish(actions, error), DispatcherPriorityValue.Normal);
            }

            void Finish(Action[] actions, Exception error)
            {
                if (_Cancelled)
                    return;
                foreach (var action in actions)
                    action();
                if (error != null)
                    OnFailed(error);
            }

            /// <summary>Runs the action on the UI thread; while Execute runs, once it has returned.</summary>
            protected void RunOnMainThread(Action action)
            {
                lock (_MainThreadActions)
                {
                    if (_Running)
                    {
                        _MainThreadActions.Add(action);
                        return;
                    }
                }
                _Dispatcher.Async(() => Finish(new[] { action }, null), DispatcherPriorityValue.Normal);
            }

            protected void ReportStatus(StatusReport status) => OnStatus(status);

            /// <summary>Called on the thread that reports the status; keeps it as StatusMessage.</summary>
            protected virtual void OnStatus(StatusReport status)
            {
                _Status = status;
            }

            /// <summary>Called on the UI thread when Execute threw; the error becomes the status.</summary>
            protected virtual void OnFailed(Exception ex)
            {
                OnStatus(new StatusReport(ex));
            }

            /// <summary>Asks the work to stop: WasCancelled() turns true and the cancellation callbacks run.</summary>
            public void Cancel()
            {
                Action[] callbacks;
                lock (_OnCancel)
                {
                    if (_Cancelled)
                        return;
                    _Cancelled = true;
                    callbacks = _OnCancel.ToArray();
                    _OnCancel.Clear();
                }
                foreach (var callback in callbacks)
                    callback();
            }

            public bool WasCancelled() => _Cancelled;

            public IDisposable RegisterCancelCallback(Action onCancel, bool flag = false)
            {
                lock (_OnCancel)
                {
                    if (!_Cancelled)
                    {
                        _OnCancel.Add(onCancel);
                        return new DisposableHelper(() => { lock (_OnCancel) _OnCancel.Remove(onCancel); });
                    }
                }
                if (flag)
                    onCancel();
                return new DisposableHelper(null);
            }

            public void ReportProgress(StatusReport report) => ReportStatus(report);
        }
    }
}
