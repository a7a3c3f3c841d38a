/*
 * Request types for selecting an event and showing a view, and a view model over a trace-viewing
 * session. Events come from the navigator's attached event list when there is one, and otherwise
 * from a caching reader built over the session's iterator. Selections are stored locally, raised
 * as change events and passed to the session's navigator. The last non-null selection is also kept
 * so stepping requests can work from it. AttachSession moves the navigator subscriptions to the
 * new session and clears the reader. EnsureEventsLoaded or SetEventSource then rebuild the reader,
 * which is given this model and its scope controller.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Filters;
using GardaTec.Debugging.Tracing;
using DravidorDevTools.Debugging.Tracing;
using DravidorDevTools.FileFormats.TraceFiles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

public class SelectionRequest : SynchronizationEventRequest
{
    public SelectionPayload Payload;
    public TraceSession Action;
    public TracepointListView? ListView;
    public SeverityLevel Mode;
    public ITracingSessionFix FixSession;
    public LowLevelTraceWarning Warning;

    /// <summary>
    /// A null list view makes the request Unspecified.
    /// </summary>
    public SelectionRequest(TracepointListView? listView) : base(RequestTarget.EventList, listView.HasValue ? RequestSpecificity.Specified : RequestSpecificity.Unspecified)
    {
        ListView = listView;
    }

    /// <summary>
    /// This form always targets the SelectedEvents list. Mode picks which event
    /// HandleSelectionRequest chooses, and Action names the list the selection is reported for.
    /// </summary>
    public SelectionRequest(SeverityLevel mode, TraceSession action, SelectionPayload payload = null) : base(RequestTarget.EventList, RequestSpecificity.Specified)
    {
        ListView = TracepointListView.SelectedEvents;
        Mode = mode;
        Payload = payload;
        Action = action;
    }
}

public class DisplayViewRequest : SynchronizationEventRequest
{
    public ProgressState? Mode;

    /// <summary>
    /// A null mode makes the request Unspecified.
    /// </summary>
    public DisplayViewRequest(ProgressState? mode) : base(RequestTarget.View, mode.HasValue ? RequestSpecificity.Specified : RequestSpecificity.Unspecified)
    {
        Mode = mode;
    }
}

public class TraceViewModel : NotifyPropertyChangedImpl, IScopeProvider
{
    readonly PseudoEventProvider _PseudoEventProvider;
    readonly ScopeController _Scope;
    protected ISimplifiedTraceViewingSession session;

    public TraceViewModel(PseudoEventProvider pseudoEventProvider = null)
    {
        _PseudoEventProvider = pseudoEventProvider;
        _Scope = new ScopeController(this);
    }

    public ScopeController Scope => _Scope;

    /// <summary>
    /// The attached event list wins, and without it the reader's events are used. With neither, the
    /// result is null.
    /// </summary>
    public IEnumerable<ITraceEvent> EventList => AttachedEventList?.FinalEvents ?? TraceEvents?.Events;
    public IFilterController FilterController => AttachedEventList?.Items ?? TraceEvents?.FilterController;
    public string AttachedEventListText => AttachedEventList?.GetText();

    public CachingTraceEventReader TraceEvents
    {
        get;
        private set;
    }

    private void HandleTraceEventsPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if(e.PropertyName == "Events")
            OnPropertyChanged(nameof(EventList));
    }

    IItemSource AttachedEventList => session?.Navigator?.AttachedEventList as IItemSource;

    ITraceEvent _SelectedEvent;
    /// <summary>
    /// The setter routes through SelectEvent for the SelectedEvents list, without emulated
    /// deselection.
    /// </summary>
    public ITraceEvent SelectedEvent { get => _SelectedEvent; set => SelectEvent(value, TraceSession.SelectedEvents, false); }
    public event EventHandler<TraceEventArgs> SelectedEventChanged;

    void RaisEventSelectionChanged(ITraceEvent e, TraceSession raisingListView)
    {
        // The field is stored before notifying, so handlers read the new value.
        _SelectedEvent = e;
        OnPropertyChanged(nameof(SelectedEvent));
        SelectedEventChanged?.Invoke(this, new TraceEventArgs(e, raisingListView));
    }


    /// <summary>
    /// The flag first publishes null, so bindings see a change even when the same event is
    /// reselected. The navigator then receives the selection. For lists other than CurrentScope and
    /// FilteredEvents, a non-null event also asks the GUI host to display the view in the Idle
    /// state.
    /// </summary>
    public void SelectEvent(ITraceEvent evt, TraceSession lv, bool emulateDeselection = false)
    {
        if(emulateDeselection)
        {
            _SelectedEvent = null;
            OnPropertyChanged(nameof(SelectedEvent));
        }
        RaisEventSelectionChanged(evt, lv);
        // A null selection keeps the previous value, so stepping still has a reference point.
        _LastEvent = evt ?? _LastEvent;
        session?.Navigator?.SetSelectedEvents(lv, TraceEvents?.IsEmpty ?? false, new ITraceEvent[] { evt });

        switch(lv)
        {
            case TraceSession.CurrentScope:
            case TraceSession.FilteredEvents:
                break;
            default:
                if(evt != null)
                {
                    var host = (EmbeddedTraceSessionViewer)session;
                    host?.GuiHost?.DisplayView(new DisplayViewRequest(ProgressState.Idle));
                }
                break;
        }
    }

    void HandleSelectEventsRequest(object sender, SelectedEventsChangedEventArgs eventArgs)
    {
        // Navigator notifications for the SelectedEvents list are skipped. Other lists update the
        // local selection without pushing it back to the navigator.
        if(eventArgs.GetTargetList() != TraceSession.SelectedEvents)
            RaisEventSelectionChanged(eventArgs.GetSelectedEvent(), eventArgs.GetTargetList());
    }

    /// <summary>
    /// No reader gives a prompt to pick tracepoints, and an empty reader gives a no-events message.
    /// Otherwise the result is null, which means events are available.
    /// </summary>
    public string EmptyStateMessage => TraceEvents == null ? "Please select one or more tracepoints to view their events." : TraceEvents.IsEmpty ? "The selected tracepoints have not reported any events" : null;

    public ISimplifiedTraceViewingSession Session => session;

    /// <summary>
    /// The old navigator's handlers are removed before the session is replaced, so the old session
    /// stops driving this model. The reader is then cleared and dependent properties are refreshed.
    /// </summary>
    public void AttachSession(ISimplifiedTraceViewingSession newSession)
    {
        if(session?.Navigator != null)
        {
            session.Navigator.SelectedEventsChanged -= HandleSelectEventsRequest;
            session.Navigator.AttachedEventListChanged -= HandleAttachedEventListChanged;
        }
        session = newSession;
        if(session?.Navigator != null)
        {
            session.Navigator.SelectedEventsChanged += HandleSelectEventsRequest;
            session.Navigator.AttachedEventListChanged += HandleAttachedEventListChanged;
        }

        ResetEvents();
        HandleAttachedEventListChanged(null, null);
    }

    public event EventHandler Reset;
    protected virtual void ResetEvents()
    {
        TraceEvents = null;
        Reset?.Invoke(this, EventArgs.Empty);
    }

    void HandleAttachedEventListChanged(object sender, EventArgs e)
    {
        NotifyEventPropertiesChanged();
    }
    protected virtual void NotifyEventPropertiesChanged()
    {
        OnPropertyChanged(nameof(EventList));
        OnPropertyChanged(nameof(AttachedEventListText));
        OnPropertyChanged(nameof(FilterController));
    }

    public void RefreshEvents()
    {
        // Work happens only when the reader reports a change. If nothing is selected, the newest
        // event is selected automatically. A live session must confirm it is the last event, while
        // a non-live session is treated as confirming.
        if(TraceEvents?.UpdateCollection() == true)
        {
            OnPropertyChanged(nameof(EmptyStateMessage));
            if(SelectedEvent == null)
            {
                var newLast = TraceEvents?.Events?.LastOrDefault();
                if(newLast != null && ((Session as ILiveTraceViewingSession)?.IsLastEvent(newLast) ?? true))
                    SelectEvent(newLast, TraceSession.TymelineHist);
            }
        }
    }

    public void SelectEvents(ITraceEvent[] events)
    {
        session?.Navigator?.SetSelectedEvents(TraceSession.SelectedEvents, TraceEvents?.IsEmpty == true, events);
    }

    public void NavigateToEventSource(ITraceEvent[] events)
    {
        var target = (events?.FirstOrDefault()?.Tracepoint?.SourceLocation).GetValueOrDefault();
        if(target.IsValid)
            ((EmbeddedTraceSessionViewer)session)?.GuiHost?.GoToLocation(target, GoToLocationFlags.MoveCaret);
    }

    ITraceEvent _LastEvent;
    /// <summary>
    /// Minor picks the first event and Major the last. Severe and Critical pick the first event
    /// whose serial is at or after the last selection, or else the nearest earlier one, and Severe
    /// ignores injected events. Example: last serial 5 with events 3, 4, 7 gives 7; with events 3,
    /// 4 it gives 4. With no earlier selection the last event is picked.
    /// </summary>
    public void HandleSelectionRequest(SelectionRequest request)
    {
        ITraceEvent evt = null;
        if(request.Mode == SeverityLevel.Minor)
            evt = TraceEvents?.Events?.FirstOrDefault();
        else if(request.Mode == SeverityLevel.Major)
            evt = TraceEvents?.Events?.LastOrDefault();
        else if(request.Mode == SeverityLevel.Severe || request.Mode == SeverityLevel.Critical)
        {
            int refNum = _LastEvent?.SerialNumber ?? -1;
            if(refNum < 0)
                evt = TraceEvents?.Events?.LastOrDefault();
            else
            {
                ITraceEvent prev = null;
                foreach(var e in TraceEvents?.Events ?? Enumerable.Empty<ITraceEvent>())
                {
                    if(e.IsInjected && request.Mode == SeverityLevel.Severe)
                        continue;
                    if(e.SerialNumber < refNum)
                        prev = e;
                    else if(e.SerialNumber >= refNum)
                    {
                        evt = e;
                        break;
                    }
                }
                if(evt == null)
                    evt = prev;
            }
        }
        if(evt != null)
            SelectEvent(evt, request.Action);
    }

    public void EnsureEventsLoaded()
    {
        ISimplifiedTraceViewingSession session = Session;
        // The reader is built only when none exists, so repeated calls keep the cached events
        // until a reset clears them.
        if(session != null && TraceEvents == null)
            SetEventSource(session.IterateAllEvents());
    }

    public void SetEventSource(TraceEventIterator iterator)
    {
        if(iterator == null)
            TraceEvents = null;
        else
            TraceEvents = new CachingTraceEventReader(iterator, this, _PseudoEventProvider) { ScopeController = Scope };
    }

    IDisposable IScopeProvider.BeginScope()
    {
        // The selected event's serial is captured now. The helper's callback later reselects the
        // event with the same serial from the current reader, tagged FilteredEvents so no view
        // display is requested. With nothing selected the result is null.
        int selectedEventNum = SelectedEvent?.SerialNumber ?? -1;
        return selectedEventNum < 0 ? null : new DisposeHelper(() =>
        {
            var match = TraceEvents?.Events?.FirstOrDefault(e => e.SerialNumber == selectedEventNum);
            if(match != null)
                SelectEvent(match, TraceSession.FilteredEvents);
        });
    }
}
