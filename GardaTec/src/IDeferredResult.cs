using System;
using System.ComponentModel;
using Dravidor.Core.Tasks;

/// <summary>
/// The result of an operation that completes later, usually on a debugger thread. Result and
/// IsCompleted change on the UI thread, which then raises Completed; StatusMessage tells what the
/// operation is doing or why it failed.
/// </summary>
public interface IDeferredResult<T> : IRunningTask, INotifyPropertyChanged
{
	T Result { get; }
	event EventHandler Completed;
}
