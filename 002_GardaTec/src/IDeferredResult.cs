using System;
using System.ComponentModel;
using Dravidor.Core.Tools;

/// <summary>
/// The result of an operation that completes later, usually on a debugger thread. Result and
/// IsCompleted change on the UI thread, which then raises Completed; StatusMessage tells what the
/// operation is doing or why it failed.
/// </summary>
public interface IDeferredResult<T> : INotifyPropertyChanged
{
	T Result { get; }
	bool IsCompleted { get; }
	StatusReport StatusMessage { get; }
	event EventHandler Completed;
	void Cancel();
	/// <summary>Waits up to the given time; true when the operation has completed.</summary>
	bool TryWait(int milliseconds);
}
