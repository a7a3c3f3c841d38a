namespace DravidorDevTools.Debugging.Tracing
{
	/// <summary>
	/// A trace viewing session over a recorded debug session (rather than a live one): the timeline
	/// opens on its first event.
	/// </summary>
	public interface IRecordedTraceSession : ISimplifiedTraceViewingSession
	{
	}
}
