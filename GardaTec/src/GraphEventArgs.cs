/*
 * Defines a family of event-argument classes nested under one abstract base, so a handler can
 * accept GraphEventArgs and tell the events apart by their runtime subtype. Most subclasses carry
 * no data; the target, source and origin variants each hold one GridView.SeriesView, set in their
 * constructor and exposed as a read-only field.
 */
using System;

public abstract class GraphEventArgs : EventArgs
{
	/// <summary>
	/// Protected, so only derived classes such as the nested ones can be instantiated.
	/// </summary>
	protected GraphEventArgs()
	{
	}
	public class ProgressEventArgs : GraphEventArgs
	{
		public ProgressEventArgs()
		{
		}
	}
	public class StatusEventArgs : GraphEventArgs
	{
		public StatusEventArgs()
		{
		}
	}
	public class ErrorEventArgs : GraphEventArgs
	{
		public ErrorEventArgs()
		{
		}
	}
	public class CompletedEventArgs : GraphEventArgs
	{
		public CompletedEventArgs()
		{
		}
	}
	public class TargetEventArgs : GraphEventArgs
	{
		public readonly GridView.SeriesView Target;
		public TargetEventArgs(GridView.SeriesView target)
		{
			Target = target;
		}
	}
	public class SourceEventArgs : GraphEventArgs
	{
		public readonly GridView.SeriesView Source;
		public SourceEventArgs(GridView.SeriesView source)
		{
			Source = source;
		}
	}
	public class OriginEventArgs : GraphEventArgs
	{
		public readonly GridView.SeriesView Origin;
		public OriginEventArgs(GridView.SeriesView origin)
		{
			Origin = origin;
		}
	}
	public class ChangedEventArgs : GraphEventArgs
	{
		public ChangedEventArgs()
		{
		}
	}
	public class ResetEventArgs : GraphEventArgs
	{
		public ResetEventArgs()
		{
		}
	}
	public class ClosedEventArgs : GraphEventArgs
	{
		public ClosedEventArgs()
		{
		}
	}
}
