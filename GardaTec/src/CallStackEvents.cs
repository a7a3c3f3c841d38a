using System;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

/// <summary>
/// A call stack changed: Flags says what (only the kinds its listener asked for are reported).
/// </summary>
public class CallStackChangedEventArgs : EventArgs
{
	public CallStackChangedEventArgs(CallStackNotificationFlags flags) => Flags = flags;

	public CallStackNotificationFlags Flags { get; }
}

/// <summary>
/// What of a thread is loaded.
/// </summary>
[Flags]
public enum DravidorDebugThreadReadyStates
{
	None = 0,
	/// <summary>The frames of the call stack.</summary>
	CallStack = 1,
	/// <summary>The registers of the thread.</summary>
	Registers = 2,
}

/// <summary>
/// Parts of a thread were loaded (ReadyStates: which).
/// </summary>
public class ThreadInfoEventArgs : EventArgs
{
	public ThreadInfoEventArgs(DravidorDebugThreadReadyStates readyStates) => ReadyStates = readyStates;

	public DravidorDebugThreadReadyStates ReadyStates { get; }
}

/// <summary>
/// A thread of the debugged program as the call stack window shows it: its frames, the state of
/// their loading, and a notification when parts of it are loaded.
/// </summary>
public interface DebugThread2
{
	/// <summary>The frames, or null while they are not loaded.</summary>
	DebugFrame[] GetFrames();
	/// <summary>The state of the loading (in progress, failed), or null when all is loaded.</summary>
	StatusReport GetStatus();
	void AddInfoLoadedHandler(EventHandler<ThreadInfoEventArgs> handler);
	void RemoveInfoLoadedHandler(EventHandler<ThreadInfoEventArgs> handler);

	/// <summary>The frames as they are now.</summary>
	ThreadSnapshot GetSnapshot() => new ThreadSnapshot(GetFrames());
}

/// <summary>
/// A whole-number setting with bounds, as a spin box edits it: setting a value clamps it to the
/// bounds and, unless told not to, calls the change callback (which writes it to the
/// preferences).
/// </summary>
public class BoundedIntSetting : NotifyPropertyChangedImpl
{
	readonly Action<BoundedIntSetting> _Changed;
	int _Value;

	public BoundedIntSetting(Action<BoundedIntSetting> changed, int minimum, int maximum)
	{
		_Changed = changed;
		Minimum = minimum;
		Maximum = Math.Max(minimum, maximum);
		_Value = minimum;
	}

	public int Minimum { get; }
	public int Maximum { get; }

	/// <summary>The value for bindings; setting it calls the change callback.</summary>
	public int Value
	{
		get => _Value;
		set => SetValue(value, false);
	}

	public int GetValue() => _Value;

	/// <summary>Sets the value (clamped to the bounds); <paramref name="silent"/> skips the change callback (used when the value comes from the preferences).</summary>
	public void SetValue(int value, bool silent)
	{
		value = Math.Max(Minimum, Math.Min(Maximum, value));
		if (value == _Value)
			return;
		_Value = value;
		OnPropertyChanged(nameof(Value));
		if (!silent)
			_Changed?.Invoke(this);
	}
}
