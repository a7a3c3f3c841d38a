/*
 * Adapts an embedded trace session to the viewer interfaces by exposing its file path and a
 * navigator that reads the session's events through IterateAllEvents. The filtering, refresh,
 * selection and statistics members return fixed results and keep no state.
 */
using System;
using Dravidor.Core;
using DravidorDevTools.Debugging.Tracing;
using DravidorDevTools.FileFormats.TraceFiles;

public class TraceViewingSession : EmbeddedTraceSessionViewer, IDisposable, ISimplifiedTraceViewingSession, NavigatorEvents
{
	private readonly EmbeddedTraceSession m_TraceSession;
	private ITracingGUIHost m_GUIHost;
	private readonly ITraceEventNavigator m_Navigator;
	private readonly OperationStatusReporter m_GlobalStatusReporter;

	public TraceViewingSession(EmbeddedTraceSession traceSession, UiDispatcher dispatcher)
	{
		this.m_TraceSession = traceSession;
		// Events receives the method itself, not an iterator, so each call to it starts a new
		// IterateAllEvents pass over the trace session.
		m_Navigator = new LimitedNavigator(dispatcher, false);
		((LimitedNavigator)m_Navigator).Events = IterateAllEvents;
	}

	public ITracingGUIHost GuiHost
	{
		get { return m_GUIHost; }
		set { m_GUIHost = value; }
	}

	public ITraceEventNavigator Navigator => this.m_Navigator;

	public OperationStatusReporter GlobalStatusReporter => this.m_GlobalStatusReporter;

	public string TraceFilePath => this.m_TraceSession.TraceFilePath;

	public event EventHandler Disposed;

	public TraceSelection GetSelection()
	{
		return null;
	}

	public void Dispose()
	{
		// Only notifies the Disposed listeners; the trace session passed to the constructor is not
		// disposed here.
		this.Disposed?.Invoke(this, EventArgs.Empty);
	}

	public InstructionLookupStatistics GetStatistics()
	{
		return default(InstructionLookupStatistics);
	}

	public TraceEventIterator IterateAllEvents()
	{
		// The AllEvents filter selects every event; the two trailing arguments are passed as null.
		return this.m_TraceSession.IterateEvents(new TracedEventsFilter.AllEvents(), null, null);
	}

	public void SetFilter(TraceEventFilter filter)
	{
	}

	public void Refresh()
	{
	}

	public bool IsEventVisible(ITraceEvent e)
	{
		return false;
	}

	public void Reload(bool force = false)
	{
	}

	public OperationStatusReport UpdateStatus()
	{
		return default(OperationStatusReport);
	}
}

/// <summary>
/// The viewer of a saved debug session being replayed: the timeline opens on its first event.
/// </summary>
public class RecordedViewingSession : TraceViewingSession, IRecordedTraceSession
{
	/// <summary>
	/// Adds no behavior of its own; everything, including the navigator setup, comes from the base
	/// constructor.
	/// </summary>
	public RecordedViewingSession(EmbeddedTraceSession traceSession, UiDispatcher dispatcher) : base(traceSession, dispatcher)
	{
	}
}
