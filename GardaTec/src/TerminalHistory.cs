/*
 * Keeps the terminal's command and directory histories as two HistoryNavigator instances, loaded
 * from SmartTerminalPreferences and written back by ToPreferences. A navigator's position may sit
 * one past the last entry, where Current gives the remembered typed entry instead. The navigator
 * never holds the entry being typed; it asks for it through ItemRequested whenever a move or an
 * add needs it.
 */
using Dravidor.Core.Tools;
using GardaTec.Terminal;
using DravidorDevTools.Documents;
using System;
using System.Collections.Generic;
using System.Linq;

public class TerminalHistory
{
	public class HistoryNavigator<T1> : NotifyPropertyChangedImpl, INavigationHistory where T1 : IFavoritableMatcher<T1>
	{
		private int _position;
		private readonly List<T1> _entries;
		private readonly HistoryOptions _matchFlags;
		private T1 _lastTypedEntry;

		public int Position
		{
			get { return _position; }
			// Every set announces Position, CanGoForward and CanGoBack and raises PositionChanged;
			// AddEntry writes the field directly instead.
			private set
			{
				_position = value;
				OnPropertyChanged(nameof(Position));
				OnPropertyChanged(nameof(CanGoForward));
				OnPropertyChanged(nameof(CanGoBack));
				PositionChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public bool CanGoForward => _position < _entries.Count - 1;
		public bool CanGoBack => _position > 0;

		public void Reload()
		{
			// The position is left as it was; a transient history gets the typed entry back as its
			// only entry.
			_entries.Clear();
			if ((_matchFlags & HistoryOptions.Transient) != 0)
			{
				AddEntry(false);
			}
		}

		public HistoryNavigator(IEnumerable<T1> entries, HistoryOptions matchFlags)
		{
			var actualEntries = entries ?? new T1[0];
			_entries = actualEntries.ToList();
			_matchFlags = matchFlags;
			// With StartAtEnd and at least one entry, the position starts on the last entry;
			// otherwise it starts one past the end, for example 3 for three entries.
			if ((matchFlags & HistoryOptions.StartAtEnd) != 0 && _entries.Count > 0)
			{
				Position = _entries.Count - 1;
			}
			else
			{
				Position = _entries.Count;
			}
		}

		//goes backward or forward inside the current history
		public void Move(bool previous)
		{
			// Example: with three entries at position 3, moving back remembers the typed text and
			// lands on 2; moving forward again lands on 3, where Current returns that text. A
			// transient history instead stores the typed entry through AddEntry.
			int currPos = _position;
			if (currPos > _entries.Count)
			{
				currPos = _entries.Count;
			}
			if (previous)
			{
				currPos--;
			}
			else
			{
				currPos++;
			}
			T1 entryEgzistent = GetTypedEntry();
			if ((_matchFlags & HistoryOptions.Transient) != 0)
			{
				AddEntry(false);
			}
			else if (_position >= _entries.Count || !entryEgzistent.IsMatch(_entries[_position], MatchMode2.Default))
			{
				_lastTypedEntry = GetTypedEntry();
			}
			if (currPos < 0)
			{
				Position = 0;
				return;
			}
			if (currPos > _entries.Count)
			{
				Position = _entries.Count;
				return;
			}
			Position = currPos;
		}

		public T1 Current
		{
			get
			{
				// When the lookup at Position yields null, the remembered typed entry stands in.
				T1 entry = _entries.TryGet(Position);
				if (entry == null)
					return _lastTypedEntry;
				return entry;
			}
		}

		public T1[] GetItems()
		{
			return _entries.ToArray();
		}

		public void AddEntry(bool replace)
		{
			// Every earlier entry matching the typed one is removed first, and its favorite mark
			// carries over: [ls, cd, ls*] with 'ls' typed becomes [cd, ls*].
			T1 typedEntry = GetTypedEntry();
			var matchingEntry = new { e = typedEntry, found = false };

			_entries.RemoveAll(
				historyEntry =>
				{
					if (!historyEntry.IsMatch(matchingEntry.e, MatchMode2.Default))
						return false;
					// The anonymous object is read-only, so the lambda replaces it to carry the
					// favorite flag out of RemoveAll.
					matchingEntry = new { e = matchingEntry.e, found = matchingEntry.found | historyEntry.IsFavorite };
					return true;
				});

			if(matchingEntry.found)
				typedEntry.IsFavorite = matchingEntry.found;
			
			_entries.Add(typedEntry);
			if (replace)
			{
				// With replace, the position moves one past the end and the remembered entry is
				// cleared; only PositionChanged is raised.
				_lastTypedEntry = default(T1);
				_position = _entries.Count;
				OnPositionChanged();
			}
			else
			{
				_position = _entries.Count - 1;
			}
			OnPropertyChanged(nameof(CanGoBack));
			OnPropertyChanged(nameof(CanGoForward));
		}

		private T1 GetTypedEntry()
		{
			var arg = new ItemRequestedEventArgs<T1>();
			// With no handler attached, Item stays at the type's default.
			ItemRequested?.Invoke(this, arg);
			return arg.Item;
		}

		public void OnPositionChanged()
		{
			PositionChanged?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler PositionChanged;

		public event EventHandler<ItemRequestedEventArgs<T1>> ItemRequested;
	}

	readonly HistoryNavigator<SmartTerminalPreferences.CommandHistoryEntry> _commandEntrySubset;
	readonly HistoryNavigator<SmartTerminalPreferences.DirectoryHistoryEntry> _dirEntrySubset;

	public HistoryNavigator<SmartTerminalPreferences.CommandHistoryEntry> CommandHistory => _commandEntrySubset;
	public HistoryNavigator<SmartTerminalPreferences.DirectoryHistoryEntry> DirectoryHistory => _dirEntrySubset;

	public TerminalHistory(SmartTerminalPreferences preferences)
	{
		if (preferences == null)
			preferences = new SmartTerminalPreferences();

		// Directory history starts on its last entry and stores the typed directory on every move;
		// command history starts past the end.
		_dirEntrySubset = new HistoryNavigator<SmartTerminalPreferences.DirectoryHistoryEntry>(preferences.DirectoryHistory, HistoryOptions.StartAtEnd | HistoryOptions.Transient);
		_commandEntrySubset = new HistoryNavigator<SmartTerminalPreferences.CommandHistoryEntry>(preferences.CommandHistory, HistoryOptions.None);
	}

	public SmartTerminalPreferences ToPreferences(DocumentPath currentFolder)
	{

		// Only the two histories and the given folder are carried over; SelectedEnvironmentSet
		// stays null.
		return new SmartTerminalPreferences()
		{
			CommandHistory = CommandHistory.GetItems(),
			DirectoryHistory = DirectoryHistory.GetItems(),
			CurrentDirectory = currentFolder
		};
	}

	public enum HistoryOptions
	{
		None = 0,
		StartAtEnd = 1,
		Transient = 2,
	}
}

public class ItemRequestedEventArgs<T1> : EventArgs
{
	public T1 Item { get; set; }
}
