/*
 * Drives a completion popup for a terminal command line. The nested model filters a fixed
 * suggestion array against the token text the committer finds before the caret, keeps the
 * selection, reacts to intercepted characters and navigation keys, and writes the chosen text back
 * through the committer. It closes only by raising CloseRequested, after first recording a
 * CloseReason for the caller to read. Every change to the filtered list or the selection asks the
 * popup to scroll its list box to the selected row.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Dravidor.Core.Tools;
using System.Text.RegularExpressions;
using DravidorDevTools.Editor.Coordinates;

namespace GardaTec.Terminal
{
	/// <summary>
	/// Interaction logic for CommandCompletionPopup.xaml
	/// </summary>
	public partial class CommandCompletionPopup : UserControl
	{
		public class ModelImpl : NotifyPropertyChangedImpl, ICompletionModel, IDisposable
		{
			readonly CommandCompletionPopup _Popup;
			readonly SmartTerminalSuggestion[] _Suggestions;
			readonly CommandCompleter _Committer;
			readonly StringComparison _Comparison;
			readonly TriggerState _Triggers;
			SmartTerminalSuggestion[] _FilteredResults;
			SmartTerminalSuggestion _SelectedItem;

			internal ModelImpl(SmartTerminalSuggestion[] suggestions, CommandCompleter committer, StringComparison comparison, TriggerState triggers)
			{
				// The popup is built first because RefilterCollection, run last, goes through
				// setters that call _Popup; it also needs the committer and suggestions to be
				// assigned already.
				_Popup = new CommandCompletionPopup(this);
				_Suggestions = suggestions;
				_Committer = committer;
				_Comparison = comparison;
				_Triggers = triggers;
				RefilterCollection();
			}

			public object Control => _Popup;
			public event Action CloseRequested;

			public bool AllFilteredOut => _FilteredResults.IsNullOrEmpty();

			public SmartTerminalSuggestion[] FilteredResults
			{
				get => _FilteredResults;
				private set
				{
					_FilteredResults = value;
					OnPropertyChanged(nameof(FilteredResults));
					OnPropertyChanged(nameof(AllFilteredOut));
					_Popup.ScrollSelectionIntoView();
				}
			}

			public SmartTerminalSuggestion SelectedItem
			{
				get => _SelectedItem;
				set
				{
					_SelectedItem = value;
					OnPropertyChanged(nameof(SelectedItem));
					_Popup.ScrollSelectionIntoView();
				}
			}

			public event EventHandler Disposed;

			public void Dispose()
			{
				Disposed?.Invoke(this, EventArgs.Empty);
			}

			public void OnCaretMoved(SourceCoordinates caret)
			{
				int stop;
				// Closes once the caret leaves the token. The reason is set only while still at
				// its default, so a reason recorded earlier wins.
				if (_Committer.FindMatchingToken(out stop) == null)
				{
					if (CloseReason == default(JobState2))
						CloseReason = JobState2.Paused;
					CloseRequested?.Invoke();
				}
			}

			public JobState2 CloseReason { get; private set; }

			public InterceptResult OnCharacterIntercepted(char ch)
			{
				// Tab commits and is marked handled. Separators and line ends close the popup but
				// return the default result, so the character itself is not marked handled.
				if (ch == '\t')
				{
					CommitSelection();
					return new InterceptResult { MarkHandled = true  };
				}
				else if (ch == '\\' || ch == '/')
				{
					// Commits only when the Enabled flag is among the triggers, but closes with
					// the Queued reason either way.
					if ((_Triggers & TriggerState.Enabled) != 0)
						CommitSelection();
					CloseReason = JobState2.Queued;
					CloseRequested?.Invoke();
				}
				else if (ch == '\r' || ch == '\n')
				{
					CloseReason = JobState2.Failed;
					CloseRequested?.Invoke();
				}
				return default;
			}

			public bool OnCompletionKeyIntercepted(CompletionKey key)
			{
				var sel = SelectedItem;
				switch (key)
				{
					case CompletionKey.MoveUp:
						// With no selection the index is -1 and Math.Max clamps it to 0, so MoveUp
						// picks the first row; from row 0 it stays on row 0.
						int index = (sel == null) ? -1 : (_FilteredResults?.IndexOf(e => e == sel) ?? -1);
						index = Math.Max(0, index - 1);
						var newSel = _FilteredResults?.TryGet(index);
						if (newSel != null)
							SelectedItem = newSel;
						return true;
					case CompletionKey.MoveDown:
						index = (sel == null) ? -1 : (_FilteredResults?.IndexOf(e => e == sel) ?? -1);
						// From no selection this gives 0, the first row; past the last row, if
						// TryGet yields nothing, the selection stays as it was.
						index = index + 1;
						newSel = _FilteredResults?.TryGet(index);
						if (newSel != null)
							SelectedItem = newSel;
						return true;
				}
				return false;
			}

			public void RefilterCollection()
			{
				var targetSpan = _Committer.FindMatchingToken(out var trimPos);
				if (targetSpan == null)
				{
					//The target editor or span is gone
					ShouldClose = true;
					CloseReason = JobState2.Running;
					CloseRequested?.Invoke();
					return;
				}

				// Only the text before trimPos is searched; a leading directoryPrefix is dropped,
				// then escapes are removed.
				var searchText = targetSpan.Value.Text.Substring(0, trimPos);
				if (_Committer.directoryPrefix != null && searchText.StartsWith(_Committer.directoryPrefix))
					searchText = searchText.Substring(_Committer.directoryPrefix.Length);

				searchText = _Committer.UnescapeText(searchText);

				IFilterOperation filterOperation = null;
				if(searchText.Contains('*'))
				{
					try
					{
						// A wildcard pattern such as "foo*.txt" becomes the regex "foo.*\.txt",
						// which is not anchored, so it can match anywhere in a suggestion. If the
						// pattern does not compile, the code falls back to the plain substring
						// filter below.
						Regex regex = new Regex(searchText.Replace(".", @"\.").Replace("*", ".*"), _Comparison == StringComparison.OrdinalIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
						filterOperation = new RegexFilterOperation(regex);
					}
					catch
					{

					}
				}
				if(filterOperation == null)
					filterOperation = new TextFilterOperation(searchText, _Comparison);
				FilteredResults = _Suggestions.Where(a => filterOperation.Matches(a.Text)).ToArray();
				// Prefers the first suggestion that starts with the search text and falls back to
				// the first match, so "ls" selects "ls" over "als".
				SelectedItem = FilteredResults.FirstOrDefault(a => a.Text.StartsWith(searchText, _Comparison)) ?? FilteredResults.FirstOrDefault();
			}

			public bool ShouldClose { get; private set; }

			public void CommitSelection()
			{
				// With nothing selected, the popup still closes and CloseReason is left unchanged.
				if (SelectedItem != null)
				{
					_Committer.ApplyCompletion(SelectedItem?.Text);
					CloseReason = JobState2.Completed;
				}
				CloseRequested?.Invoke();
			}

			public void DismissProgrammatically()
			{
				CloseReason = JobState2.Cancelled;
				CloseRequested?.Invoke();
			}

			interface IFilterOperation
			{
				bool Matches(string s);
			}

			public class TextFilterOperation : IFilterOperation
			{
				readonly string _SearchText;
				readonly StringComparison _Comparison;

				public TextFilterOperation(string searchText, StringComparison comparison)
				{
					_SearchText = searchText;
					_Comparison = comparison;
				}

				public bool Matches(string s) => s.IndexOf(_SearchText, _Comparison) != -1;
			}

			public class RegexFilterOperation : IFilterOperation
			{
				readonly Regex _Regex;

				public RegexFilterOperation(Regex regex)
				{
					_Regex = regex;
				}

				public bool Matches(string s) => _Regex.IsMatch(s);
			}
		}

		public CommandCompletionPopup(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }

		void ScrollSelectionIntoView()
		{
			// Any exception while scrolling is swallowed, so calls from model setters never fail.
			try
			{
				var sel = listBox.SelectedItem;
				if(sel != null)
				{
					listBox.ScrollIntoView(sel);					
				}
			}
			catch
			{
			}
		}

		void ListBox_MouseDoubleClick(object sender, TappedEventArgs e)
		{
			try
			{
				// Errors from a commit are reported rather than thrown into the input handler.
				Model.CommitSelection();
			}
			catch (Exception ex)
			{
				ErrorReporter2.ReportException(this, ex);
			}
		}
	}
}
