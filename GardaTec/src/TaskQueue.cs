/*
 * Keeps a locked list of status items that callers read as an array snapshot, announcing each
 * addition as a "Tasks" property change queued on the UI dispatcher. It also forwards cancellation
 * to the attached running task, or stores the request until a task is attached.
 */
using System;
using System.Collections.Generic;
using Dravidor.Core.Tools;
using Dravidor.Core.Tasks;

public class TaskQueue : NotifyPropertyChangedImpl,
ITaskList
{
    private readonly UiDispatcher _hostControl;
    private IRunningTask _mcpServerTask;
    private bool _cancelRequested;

    public TaskQueue(UiDispatcher hostControl)
    {
        _hostControl = hostControl;
    }

    public IStatusItem[] Tasks
    {
        get
        {
            // Returns a copy, so callers can enumerate it while other threads add items.
            lock (_tasks)
                return _tasks.ToArray();
        }
    }

    public void Add(IStatusItem task)
    {
        lock (_tasks)
            _tasks.Add(task);
        _hostControl.Async(new Action(OnTasksChanged), DispatchPriority.Normal);
    }

    public bool IsCancelRequested
    {
        get
        {
            return _cancelRequested;
        }
    }

    internal void SetRunningTask(IRunningTask task)
    {
        _mcpServerTask = task;
        // A cancel that arrived before any task was attached takes effect here.
        if (_mcpServerTask != null && _cancelRequested)
            _mcpServerTask.Cancel();
    }

    internal void Cancel()
    {
        if (_mcpServerTask != null)
            _mcpServerTask.Cancel();
        else
            _cancelRequested = true;
    }

    private readonly List<IStatusItem> _tasks = new List<IStatusItem>();

    private void OnTasksChanged()
    {
        OnPropertyChanged("Tasks");
    }
}
