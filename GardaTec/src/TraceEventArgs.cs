/*
 * Event arguments pairing one trace event with a trace session.
 */
using System;
using DravidorDevTools.FileFormats.TraceFiles;

public class TraceEventArgs : EventArgs
{
	public readonly ITraceEvent Event;
	public readonly TraceSession Session;

	public TraceEventArgs(ITraceEvent e, TraceSession session)
	{
		Event = e;
		Session = session;
	}
}
