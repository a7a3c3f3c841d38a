/*
 * Reads all available events from a trace iterator into memory and serves a filtered view of them,
 * built lazily. Changes to the filter, scope, favourites setting or data clear the view, and the
 * next Events read rebuilds it. The provider's trailing pseudo-event is appended last and swapped
 * in place when the provider signals. Each kept event is linked to the previous kept one through
 * its presenter state, and the scope controller gets the pass counts. New data arrives only when
 * UpdateCollection is called; Dispose unhooks the provider and the scope controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Filters;
using DravidorDevTools.FileFormats.TraceFiles;

namespace GardaTec.Debugging.Tracing
{
	public class CachingTraceEventReader : NotifyPropertyChangedImpl, IDisposable
	{
		readonly TraceEventIterator _Iterator;
		readonly IScopeProvider _Preserver;
		readonly PseudoEventProvider _PseudoEventProvider;

		/// <summary>
		/// Null means stale; the array below is a snapshot of this list, cleared whenever the list
		/// changes.
		/// </summary>
		List<ITraceEvent> _FilteredEvents;
		ITraceEvent[] _FilteredEventsIncludingTrailingEvent;

		public IEnumerable<ITraceEvent> Events
		{
			get
			{
				if (_FilteredEvents == null)
				{
					_FilteredEvents = ApplyFilter();
				}
				// Callers get the array copy, so later in-place edits of the list don't disturb an
				// enumeration in progress.
				return _FilteredEventsIncludingTrailingEvent ?? (_FilteredEventsIncludingTrailingEvent = _FilteredEvents?.ToArray());
			}
		}

		public TraceFilterController FilterController { get; }
		public ScopeController ScopeController
		{
			get => _ScopeController;
			set
			{
				if (_ScopeController == value)
					return;
				if (_ScopeController != null)
					_ScopeController.SelectionChanged -= ScopeController_FilterChanged;
				_ScopeController = value;
				if (_ScopeController != null)
					_ScopeController.SelectionChanged += ScopeController_FilterChanged;
				InvalidateFilter();
			}
		}

		private void ScopeController_FilterChanged(object sender, EventArgs e)
		{
			InvalidateFilter();
		}

		public CachingTraceEventReader(TraceEventIterator iterator, IScopeProvider preserver = null, PseudoEventProvider pseudoEventProvider = null)
		{
			_Iterator = iterator;
			_Preserver = preserver;
			FilterController = new TraceFilterController(InvalidateFilter, null);
			_PseudoEventProvider = pseudoEventProvider;
			if (_PseudoEventProvider != null)
				_PseudoEventProvider.AddTrailingEventHandler(Provider_TrailingPseudoEventChanged);
			UpdateCollection();
		}

		readonly List<ITraceEvent> _AllEvents = new List<ITraceEvent>();
		bool _IsEmpty = true;
		private ScopeController _ScopeController;

		private void Provider_TrailingPseudoEventChanged(object sender, EventArgs e)
		{
			// With no filtered list yet, the next read rebuilds it with the trailing event
			// included, so notifying is enough.
			if (_FilteredEvents == null)
			{
				OnPropertyChanged(nameof(Events));
				return;
			}
			// A final IPresenterHost is taken as the old trailing event and removed before the new
			// one is linked and added.
			if (_FilteredEvents.Count > 0 && _FilteredEvents[_FilteredEvents.Count - 1] is IPresenterHost)
			{
				_FilteredEvents.RemoveAt(_FilteredEvents.Count - 1);
				_FilteredEventsIncludingTrailingEvent = null;
			}

			if (_PseudoEventProvider?.GetTrailingPseudoEvent() is IPresenterHost newEvent)
			{
				((ITraceEvent)newEvent).PresenterState?.NotifySequenceForwardLink(_FilteredEvents.LastOrDefault());
				_FilteredEvents.Add((ITraceEvent)newEvent);
				_FilteredEventsIncludingTrailingEvent = null;
			}
			OnPropertyChanged(nameof(Events));

		}

		bool _ShowFavoritesOnly;

		public bool ShowFavoritesOnly
		{
			get
			{
				return _ShowFavoritesOnly;
			}
			set
			{
				if (_ShowFavoritesOnly == value)
					return;
				_ShowFavoritesOnly = value;
				OnPropertyChanged(nameof(ShowFavoritesOnly));
				InvalidateFilter();
			}
		}

		public void InvalidateFilter()
		{
			_FilteredEvents = null;
			_FilteredEventsIncludingTrailingEvent = null;
			OnPropertyChanged(nameof(Events));
		}

		List<ITraceEvent> ApplyFilter()
		{
			var allEventCount = _Iterator.GetTotalEventCount();
			var res = new List<ITraceEvent>();
			var filter = FilterController.GetCurrentFilter();
			ITraceEvent prev = null;

			var scope = _ScopeController?.SelectedScope;
			int level = _ScopeController?.SelectedLevel?.Number ?? 0;

			ScopeController.Scope scopeEntry = null;

			foreach (var e in _AllEvents)
			{
				// Events whose logical tracepoint is trailing are left out; the only trailing
				// entry is the provider's pseudo-event.
				if (e.Tracepoint?.LogicalTracepoint?.IsTrailing() ?? false)
					continue;
				// A null result (no scope selected) keeps the event; only an explicit false drops
				// it.
				if (scope?.ContainsEvent(e, scopeEntry) == false)
					continue;
				// Levels 0 and 1 skip this test. At level 3, a parsed nesting level of 2 is
				// dropped and 3 is kept; unparsable attributes are kept.
				if (level > 1)
				{
					if (int.TryParse(e.Tracepoint?.LogicalTracepoint?.GetNestingLevel()?.GetAttributeValue(), out var testLevel))
						if (testLevel < level)
							continue;
				}
				if (MatchesFilter(e, filter))
				{
					e.PresenterState?.NotifySequenceForwardLink(prev);
					res.Add(e);
					prev = e;
				}
			}

			var trailingEvent = _PseudoEventProvider?.GetTrailingPseudoEvent();
			if (trailingEvent != null)
			{
				((ITraceEvent)trailingEvent).PresenterState?.NotifySequenceForwardLink(prev);
				res.Add((ITraceEvent)trailingEvent);

			}

			// The count includes the trailing event, if any, and the flag says whether one was
			// added.
			_ScopeController?.UpdateFilterSummary(res.Count, allEventCount, trailingEvent != null);

			return res;
		}

		bool MatchesFilter(ITraceEvent e, FilterTypes.TextFilter filter)
		{
			if (e == null)
				return false;
			if (ShowFavoritesOnly && !e.IsFavorite)
				return false;

			if (filter != null)
			{
				var txt = e.UserFriendlyName;
				// With a text filter, events that have no name never match.
				if (txt == null)
					return false;
				if (!filter.MatchesMultipleKeywords(txt))
					return false;
			}

			return true;
		}

		public bool IsEmpty
		{
			get { return _IsEmpty; }
			private set
			{
				_IsEmpty = value;
				OnPropertyChanged(nameof(IsEmpty));
			}
		}

		/// <summary>
		/// Drains the iterator until it yields null; only if something was new does it invalidate
		/// the filter and return true.
		/// </summary>
		public bool UpdateCollection()
		{
			bool hasAdded = false;
			while (true)
			{
				var e = ((IEventReader)_Iterator).ReadNextEvent(ReadMode.Normal);
				if (e == null)
					break;
				_AllEvents.Add(e);
				hasAdded = true;
			}

			if (hasAdded)
			{
				InvalidateFilter();
				// IsEmpty only ever flips from true to false.
				if (IsEmpty)
					IsEmpty = false;
				return true;
			}
			return false;
		}

		public void ImportState(CachingTraceEventReader state)
		{
			if (state == null)
				return;
			// Only the favourites setting is copied, and it invalidates the filter if it changed.
			ShowFavoritesOnly = state.ShowFavoritesOnly;
		}

		public void Dispose()
		{
			if (_PseudoEventProvider != null)
				_PseudoEventProvider.RemoveTrailingEventHandler(Provider_TrailingPseudoEventChanged);

			// Going through the setter unsubscribes from the old controller's selection event.
			ScopeController = null;
		}
	}
}
