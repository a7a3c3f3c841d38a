using System;

namespace DravidorDevTools.FileFormats.TraceFiles
{
	/// <summary>
	/// One event of a recorded trace: a tracepoint hit with its recorded data, or an event that the
	/// IDE injected into the timeline (a step, a resume).
	/// </summary>
	public interface ITraceEvent
	{
		/// <summary>
		/// The event's number in its trace; -1 for events that are not part of a trace file.
		/// </summary>
		int SerialNumber { get; }
		/// <summary>
		/// The target's own clock when the event happened; 0 when the target gives none.
		/// </summary>
		ulong TargetTimestamp { get; }
		TimeSpan ProcessingTimestamp { get; }
		IStoredPhysicalTracepoint Tracepoint { get; }
		byte[] Data { get; }
		bool IsFavorite { get; set; }
		bool IsInjected { get; }
		string UserFriendlyName { get; }
		EventPresenterState PresenterState { get; }
	}
}
