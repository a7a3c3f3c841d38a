using System;
using DravidorDevTools.Debugging;

/// <summary>
/// The threads of the program where it stopped, as the threads window lists them: every thread,
/// the one that is selected, and a notification when threads come or go.
/// </summary>
public interface JointStopInfoModel
{
	DebuggedThread[] GetThreads();
	DebuggedThread GetSelectedThread();
	void AddThreadsChangedHandler(EventHandler<RefreshableCollectionEvent<DebuggedThread>> handler);
	void RemoveThreadsChangedHandler(EventHandler<RefreshableCollectionEvent<DebuggedThread>> handler);
}

/// <summary>
/// A thread of the stopped program: its number and name, its frames (loaded when they are
/// asked for through the requested fields), where it is, and a notification when more of it is
/// loaded. SwitchToThread makes it the thread the debugger shows.
/// </summary>
public interface DebuggedThread
{
	ThreadBasicInfo GetInfo();
	ThreadCachedInfo GetCachedInfo();
	/// <summary>The frames, or null while they are not loaded.</summary>
	DebugFrame[] GetFrames();
	ThreadInfoFields GetRequestedFields();
	void SetRequestedFields(ThreadInfoFields fields);
	void SwitchToThread();
	void AddInfoLoadedHandler(EventHandler<ThreadInfoChangeEventArgs> handler);
	void RemoveInfoLoadedHandler(EventHandler<ThreadInfoChangeEventArgs> handler);
}

/// <summary>
/// What of a thread is loaded or asked for.
/// </summary>
[Flags]
public enum ThreadInfoFields
{
	None = 0,
	/// <summary>The thread's number and name.</summary>
	NameAndID = 1,
	/// <summary>The frames of the thread's stack.</summary>
	Frames = 2,
	/// <summary>Where the thread is (its innermost frame).</summary>
	Location = 4,
}

/// <summary>
/// Parts of a thread were loaded: ChangedFields says which.
/// </summary>
public class ThreadInfoChangeEventArgs : EventArgs
{
	public ThreadInfoChangeEventArgs(ThreadInfoFields changedFields) => ChangedFields = changedFields;

	public ThreadInfoFields ChangedFields { get; }
}

/// <summary>
/// A thread's number, as the debugger numbers it, and its name.
/// </summary>
public class ThreadBasicInfo
{
	readonly int? _Number;
	readonly string _Name;

	public ThreadBasicInfo(int? number, string name)
	{
		_Number = number;
		_Name = name;
	}

	/// <summary>The number as text; empty when the debugger gave none.</summary>
	public string GetNumberString() => _Number?.ToString() ?? "";

	/// <summary>The name, or "Thread N" for a thread without a name.</summary>
	public string GetAugmentedName() => !string.IsNullOrEmpty(_Name) ? _Name : (_Number.HasValue ? "Thread " + _Number.Value : "Thread");
}

/// <summary>
/// What was last loaded about where a thread is.
/// </summary>
public class ThreadCachedInfo
{
	public ThreadCachedInfo(string currentLocation) => CurrentLocation = currentLocation;

	/// <summary>The thread's innermost frame ("main() at main.c:12"), or null.</summary>
	public string CurrentLocation { get; }
}

/// <summary>
/// Items of a collection changed; Fresh carries the items that came and the items that went.
/// </summary>
public abstract class RefreshableCollectionEvent<T> : EventArgs
{
	public class Fresh : RefreshableCollectionEvent<T>
	{
		public Fresh(T[] newValues, T[] deletedValues)
		{
			NewValues = newValues;
			DeletedValues = deletedValues;
		}

		/// <summary>The items added, or null.</summary>
		public T[] NewValues { get; }
		/// <summary>The items removed, or null.</summary>
		public T[] DeletedValues { get; }
	}
}
