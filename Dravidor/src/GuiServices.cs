/*
 * Declares GUI-thread dispatch, which either queues an action or invokes one and returns its
 * result. It also covers a file drop target that combines a drop context with dispatching, control
 * factories and attachers, and lockable objects whose lock handles are disposable.
 */
using System;
using Avalonia.Controls;

public interface IGuiDispatcher
{
    void QueueGUIAction(Action action);
    T InvokeGUIAction<T>(GuiAction<T> action);
}

public interface IFileDropTarget : IDropContext, IGuiDispatcher
{
    void DropFiles(string[] paths);
}

public delegate T ResultSelector<T>(IDropContext context);

public delegate void ErrorHandler(Exception exception, ref bool handled);

public interface IControlFactory
{
    Control CreateControl(ControlQuery query);
}

public interface IControlAttacher
{
    void AttachControl(IControlFactory factory);
}

public interface ILockable
{
    string Key { get; }
    ILockHandle AcquireLock();
}

public interface ILockHandle : IDisposable
{
    void Release();
}
