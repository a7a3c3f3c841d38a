using System;
using System.Collections.Generic;

/// <summary>
/// Something the debug engine reports about its session: it started, paused, was detached, or
/// breakpoints changed on the target.
/// </summary>
public abstract class SessionEvent : EventArgs
{
	/// <summary>
	/// The session started running.
	/// </summary>
	public class SessionStarted : SessionEvent
	{
	}

	public class SessionPaused : SessionEvent
	{
	}

	public class SessionDetached : SessionEvent
	{
	}

	/// <summary>
	/// The engine changed breakpoints by itself (a temporary breakpoint was hit and removed, a
	/// pending one was bound); the IDE refreshes the breakpoints it owns.
	/// </summary>
	public class BreakpointsChanged : SessionEvent
	{
		public BreakpointsChanged(IEnumerable<IBreakpointObject> changedObjects) => ChangedObjects = changedObjects;

		public IEnumerable<IBreakpointObject> ChangedObjects { get; }
	}
}

/// <summary>
/// Tells which parts of a frame were loaded.
/// </summary>
public class FrameChangedArgs : EventArgs
{
	public FrameChangedArgs(FrameFlags loaded)
	{
		Loaded = loaded;
		// The frame's details are its registers, so loading them changes the registers.
		Changes = (loaded & FrameFlags.Details) != 0 ? FrameChangeKind.Registers : FrameChangeKind.None;
	}

	/// <summary>What of the frame was loaded.</summary>
	public FrameFlags Loaded { get; }
	/// <summary>What the views of the frame must show again.</summary>
	public FrameChangeKind Changes { get; }
}

/// <summary>
/// Items were added to a list that loads in parts: the items, the index of the first of them, and
/// whether the list is now complete.
/// </summary>
public class ChildrenEventArgs<T> : EventArgs
{
	public ChildrenEventArgs(T[] items, int startIndex, FrameChangeKind kind)
	{
		Items = items ?? Array.Empty<T>();
		StartIndex = startIndex;
		Kind = kind;
	}

	public T[] Items { get; }
	public int StartIndex { get; }
	public FrameChangeKind Kind { get; }
}

/// <summary>
/// What the debug engine resolved about the memory of a thread's stack.
/// </summary>
public interface IResolutionResult
{
}

/// <summary>
/// Something the breakpoint margin shows for a line.
/// </summary>
public interface IDebugItem
{
}

/// <summary>
/// The model of a page shown when the program stopped where there is no source.
/// </summary>
public interface MissingSourceModel
{
	LocationSummary Summary { get; }

	LocationSummary GetSummary() => Summary;
}

/// <summary>
/// Where the program stopped, as the missing-source page tells it: the text, the note shown with
/// it and whether the location is known at all.
/// </summary>
public readonly struct LocationSummary
{
	public LocationSummary(string text, AnnotationContent annotation, bool isAvailable)
	{
		Text = text;
		Annotation = annotation;
		IsAvailable = isAvailable;
	}

	public string Text { get; }
	public AnnotationContent Annotation { get; }
	public bool IsAvailable { get; }
}

/// <summary>
/// A line of the status bar with its priority; a message of higher priority replaces one of
/// lower priority.
/// </summary>
public class StatusText
{
	public StatusText(Priority? priority, string text)
	{
		Priority = priority;
		Text = text;
	}

	public Priority? Priority { get; }
	public string Text { get; }

	public override string ToString() => Text;
}

