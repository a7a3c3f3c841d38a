using System;

/// <summary>
/// The threads of a debugged process, or of a recorded event, with a notification when the set
/// changes. GetThreads, GetAll and the subscription methods are the call forms that the
/// debugger's clients use for the same list and event.
/// </summary>
public interface IThreadList
{
	DebugThread[] Threads { get; }
	event EventHandler ThreadsChanged;

	DebugThread[] GetThreads() => Threads;
	DebugThread[] GetAll() => Threads;
	void SubscribeChanged(EventHandler handler) => ThreadsChanged += handler;
	void UnsubscribeChanged(EventHandler handler) => ThreadsChanged -= handler;
}
