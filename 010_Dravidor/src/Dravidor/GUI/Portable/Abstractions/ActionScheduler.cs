using System;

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

        /// <summary>Runs at once on the UI thread; from another thread, queues at the given priority.</summary>
        public void Schedule(Action action, DispatcherPriorityValue priority)
        {
            if (IsOnUiThread)
                action();
            else
                PostAction(action, priority);
        }

        public void Async(Action action, DispatcherPriorityValue priority) => PostAction(action, priority);
    }
}
