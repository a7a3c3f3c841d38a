using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.FileFormats.TraceFiles;

namespace DravidorDevTools.Debugging.Tracing
{
	/// <summary>
	/// What a view of recorded events needs from a trace viewing session: the navigator that keeps
	/// the selection, and the events.
	/// </summary>
	public interface ISimplifiedTraceViewingSession
	{
		ITraceEventNavigator Navigator { get; }
		TraceEventIterator IterateAllEvents();
	}

	/// <summary>
	/// A viewer of a trace that is embedded in the IDE.
	/// </summary>
	public interface EmbeddedTraceSessionViewer
	{
		ITracingGUIHost GuiHost { get; set; }
		string TraceFilePath { get; }
		event EventHandler Disposed;
		void SetFilter(TraceEventFilter filter);
		bool IsEventVisible(ITraceEvent e);
		void Refresh();
		void Reload(bool force = false);
	}

	/// <summary>
	/// The events that a trace viewing session raises for the views around it.
	/// </summary>
	public interface NavigatorEvents
	{
	}

	/// <summary>
	/// The window that hosts a trace viewer.
	/// </summary>
	public interface ITracingGUIHost
	{
		/// <summary>Brings the trace's view forward.</summary>
		void DisplayView(DisplayViewRequest request);

		/// <summary>Shows the source line (an event's tracepoint).</summary>
		void GoToLocation(DebuggerSourceLocation location, GoToLocationFlags flags);
	}

	/// <summary>How a trace's GUI host shows a source line.</summary>
	[System.Flags]
	public enum GoToLocationFlags
	{
		None = 0,
		/// <summary>The editor's caret moves to the line.</summary>
		MoveCaret = 1,
	}

	/// <summary>
	/// A filter of the events a trace viewer shows; null shows all.
	/// </summary>
	public class TraceEventFilter
	{
		public TraceEventFilter(Func<ITraceEvent, bool> predicate) => Predicate = predicate;

		public Func<ITraceEvent, bool> Predicate { get; }
	}

	/// <summary>
	/// The events selected in a trace viewer.
	/// </summary>
	public class TraceSelection
	{
		public TraceSelection(ITraceEvent[] events) => Events = events;

		public ITraceEvent[] Events { get; }
	}

	/// <summary>
	/// How many instructions of a trace were found in the program's symbols.
	/// </summary>
	public readonly struct InstructionLookupStatistics
	{
		public InstructionLookupStatistics(int found, int total)
		{
			Found = found;
			Total = total;
		}

		public int Found { get; }
		public int Total { get; }
	}

	/// <summary>
	/// The state of a long operation of a trace viewer.
	/// </summary>
	public readonly struct OperationStatusReport
	{
		public OperationStatusReport(string text, bool isRunning)
		{
			Text = text;
			IsRunning = isRunning;
		}

		public string Text { get; }
		public bool IsRunning { get; }
	}

	/// <summary>
	/// Reports the operations that a trace viewer runs in the background.
	/// </summary>
	public interface OperationStatusReporter
	{
		OperationStatusReport GetStatus();
		event EventHandler StatusChanged;
	}

	/// <summary>
	/// Tells the views of recorded events which events were selected, and by which view.
	/// </summary>
	public class SelectedEventsChangedEventArgs : EventArgs
	{
		readonly TraceSession _TargetList;
		readonly ITraceEvent[] _Events;

		public SelectedEventsChangedEventArgs(TraceSession targetList, ITraceEvent[] events)
		{
			_TargetList = targetList;
			_Events = events ?? Array.Empty<ITraceEvent>();
		}

		/// <summary>The view that made the selection.</summary>
		public TraceSession GetTargetList() => _TargetList;
		public ITraceEvent GetSelectedEvent() => _Events.FirstOrDefault();
	}

	/// <summary>
	/// Keeps the events selected in the views of a recorded session and moves the selection
	/// through the events.
	/// </summary>
	public interface ITraceEventNavigator
	{
		ITraceEvent[] SelectedEvents { get; }
		/// <summary>A list of events attached to the session by a tool, shown instead of all events; null when none.</summary>
		object AttachedEventList { get; }
		event EventHandler<SelectedEventsChangedEventArgs> SelectedEventsChanged;
		event EventHandler AttachedEventListChanged;

		/// <summary>
		/// Selects the events; source tells which view selected them, listIsEmpty that the view
		/// had no events to choose from.
		/// </summary>
		void SetSelectedEvents(TraceSession source, bool listIsEmpty, params ITraceEvent[] events);

		/// <summary>
		/// Moves the selection to the next or previous event; false when there is none.
		/// </summary>
		bool Navigate(TraceNavigationTarget target, ReadMode direction);
	}

	/// <summary>
	/// A navigator over the events of one iterator, without attached event lists. Selection
	/// changes are raised on the UI thread.
	/// </summary>
	public class LimitedNavigator : ITraceEventNavigator
	{
		readonly UiDispatcher _Dispatcher;
		readonly bool _WrapAround;
		ITraceEvent[] _Selected = Array.Empty<ITraceEvent>();

		public LimitedNavigator(UiDispatcher dispatcher, bool wrapAround)
		{
			_Dispatcher = dispatcher;
			_WrapAround = wrapAround;
		}

		/// <summary>The events the navigator moves through; set by the session that owns them.</summary>
		public Func<TraceEventIterator> Events { get; set; }

		public ITraceEvent[] SelectedEvents => _Selected;
		public object AttachedEventList => null;

		public event EventHandler<SelectedEventsChangedEventArgs> SelectedEventsChanged;
		public event EventHandler AttachedEventListChanged;

		public void SetSelectedEvents(TraceSession source, bool listIsEmpty, params ITraceEvent[] events)
		{
			_Selected = events ?? Array.Empty<ITraceEvent>();
			var args = new SelectedEventsChangedEventArgs(source, _Selected);
			_Dispatcher.Schedule(() => SelectedEventsChanged?.Invoke(this, args));
		}

		public bool Navigate(TraceNavigationTarget target, ReadMode direction)
		{
			var iterator = Events?.Invoke();
			if (iterator == null)
				return false;
			var current = _Selected.FirstOrDefault();
			var all = new List<ITraceEvent>();
			for (var e = ((IEventReader)iterator).ReadNextEvent(ReadMode.Forward); e != null; e = ((IEventReader)iterator).ReadNextEvent(ReadMode.Forward))
				all.Add(e);
			if (all.Count == 0)
				return false;
			int index = current == null ? -1 : all.FindIndex(e => e.SerialNumber == current.SerialNumber);
			int next = direction == ReadMode.Backward ? (index < 0 ? all.Count - 1 : index - 1) : index + 1;
			if (next < 0 || next >= all.Count)
			{
				if (!_WrapAround)
					return false;
				next = (next + all.Count) % all.Count;
			}
			SetSelectedEvents(TraceSession.Default, false, new[] { all[next] });
			return true;
		}
	}

	/// <summary>
	/// The events a selection request selects.
	/// </summary>
	public class SelectionPayload
	{
		public SelectionPayload(DravidorDevTools.FileFormats.TraceFiles.ITraceEvent[] events) => Events = events ?? Array.Empty<DravidorDevTools.FileFormats.TraceFiles.ITraceEvent>();

		public DravidorDevTools.FileFormats.TraceFiles.ITraceEvent[] Events { get; }
	}

	/// <summary>
	/// A warning about how a trace was recorded (events lost, a buffer overflowed), shown with the
	/// events it concerns.
	/// </summary>
	public class LowLevelTraceWarning
	{
		public LowLevelTraceWarning(string text) => Text = text;

		public string Text { get; }

		public override string ToString() => Text;
	}
}

namespace Dravidor.Core.Tools
{
	/// <summary>
	/// Filters recorded events by the text typed in a view's filter box.
	/// </summary>
	public class TraceFilterController : Dravidor.GUI.Portable.Filters.IFilterController
	{
		readonly Action _FilterChanged;
		string _Text;

		public TraceFilterController(Action filterChanged, string initialText)
		{
			_FilterChanged = filterChanged;
			_Text = initialText;
		}

		public string Text
		{
			get => _Text;
			set
			{
				if (_Text == value)
					return;
				_Text = value;
				_FilterChanged?.Invoke();
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Text)));
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(TextFilter)));
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		/// <summary>The text of the filter box (the event filter's text).</summary>
		public string TextFilter
		{
			get => Text;
			set => Text = value;
		}

		/// <summary>Enter applies the filter again (the events read since are filtered too).</summary>
		public void OnEnterPressed() => _FilterChanged?.Invoke();

		/// <summary>The event filter keeps no suggestions of earlier texts.</summary>
		public Dravidor.GUI.Portable.Filters.IFilterSuggestionManager Suggestions => null;

		/// <summary>The filter for the current text; null when the text is empty.</summary>
		public DravidorDevTools.FileFormats.TraceFiles.FilterTypes.TextFilter GetCurrentFilter() => string.IsNullOrWhiteSpace(_Text) ? null : new DravidorDevTools.FileFormats.TraceFiles.FilterTypes.TextFilter(_Text);
	}

}

namespace DravidorDevTools.FileFormats.TraceFiles
{
	public static class FilterTypes
	{
		/// <summary>
		/// Matches a text that holds every space-separated keyword of the filter, ignoring case.
		/// </summary>
		public class TextFilter
		{
			readonly string[] _Keywords;

			public TextFilter(string text)
			{
				_Keywords = (text ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			}

			public bool MatchesMultipleKeywords(string text) => text != null && _Keywords.All(k => text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
		}
	}
}
