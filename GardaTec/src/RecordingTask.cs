using System;
using System.Collections.Concurrent;
using System.Threading;

/// <summary>
/// A queue of work that runs on its own background thread, one item at a time in the order
/// queued. A failing item is reported and the next one runs.
/// </summary>
public sealed class RecordingTask : IDisposable
{
	readonly BlockingCollection<Action> _Queue = new BlockingCollection<Action>();
	readonly Thread _Thread;

	/// <param name="name">The name of the thread, or null for a default one.</param>
	public RecordingTask(string name)
	{
		_Thread = new Thread(Run) { IsBackground = true, Name = name ?? "Background queue" };
		_Thread.Start();
	}

	public void Enqueue(Action action)
	{
		try
		{
			_Queue.Add(action);
		}
		catch (InvalidOperationException)
		{
			// The queue was stopped: work queued afterwards is dropped.
		}
	}

	void Run()
	{
		foreach (var action in _Queue.GetConsumingEnumerable())
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(this, ex, "background work failed");
			}
		}
	}

	/// <summary>Stops taking work and waits up to <paramref name="timeoutMs"/> for the queued work to finish.</summary>
	public bool CompleteAndWait(int timeoutMs)
	{
		_Queue.CompleteAdding();
		return _Thread.Join(timeoutMs);
	}

	/// <summary>Stops taking work; what is queued still runs.</summary>
	public void Dispose() => _Queue.CompleteAdding();
}
