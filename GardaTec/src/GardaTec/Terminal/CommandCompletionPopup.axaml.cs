/*
 * Drives a completion list for a terminal command line from editor input events. The nested model
 * creates and owns its popup control, filters a fixed suggestion array against the text typed
 * before the caret, keeps a selection, and raises CloseRequested with a CloseReason when typing,
 * caret moves or a commit end the session. A search containing '*' is matched as a wildcard regex,
 * and any other search as a substring. The view only scrolls the selection into view and forwards
 * taps to CommitSelection.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using Dravidor.Core.Tools;
using System.Text.RegularExpressions;

namespace GardaTec.Terminal;

public partial class CommandCompletionPopup : UserControl
{
	/// <summary>
	/// The model creates this control with new(this) in its own constructor, so Model is set before
	/// the XAML is loaded.
	/// </summary>
	public CommandCompletionPopup(ModelImpl model)
	{
		Model = model;
		InitializeComponent();
	}

	public ModelImpl Model { get; }

	/// <summary>
	/// Called by the model after every change of results or selection.
	/// </summary>
	void ScrollSelectionIntoView()
	{
		try
		{
			var selectedItem = listBox.SelectedItem;
			if (selectedItem is not null)
				listBox.ScrollIntoView(selectedItem);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Commits the selected suggestion; an exception is shown through DisplayAndForget rather than
	/// leaving the UI event handler.
	/// </summary>
	private void ListBox_MouseDoubleClick(object o, Avalonia.Input.TappedEventArgs eventArgs)
	{
		try
		{
			Model.CommitSelection();
		}
		catch (Exception ex)
		{
			this.DisplayAndForget(ex);
		}
	}

	public class ModelImpl : Dravidor.Core.Tools.NotifyPropertyChangedImpl, IModel, IDisposable
	{
		readonly CommandCompletionPopup _Popup;
		readonly CommandSuggestion[] _Suggestions;
		readonly ICompletionCommitterCore _Committer;
		readonly StringComparison _Comparison;
		readonly ImpliedTriggerActions _Triggers;
		/// <summary>
		/// Stays null if the first refilter finds no commit range, which is why AllFilteredOut uses
		/// IsNullOrEmpty and key handling uses ?. on it.
		/// </summary>
		CommandSuggestion[] _FilteredResults;
		CommandSuggestion? _SelectedItem;

		internal ModelImpl(CommandSuggestion[] suggestions, ICompletionCommitterCore committer,
			StringComparison comparison, ImpliedTriggerActions triggers)
		{
			_Popup = new(this);
			_Suggestions = suggestions;
			_Committer = committer;
			_Comparison = comparison;
			_Triggers = triggers;
			RefilterCollection();
		}

		public object Control => _Popup;
		public event Action? CloseRequested;
		public bool AllFilteredOut => FilteredResults.IsNullOrEmpty();

		public CommandSuggestion[] FilteredResults
		{
			get => _FilteredResults;
			// AllFilteredOut is derived from this array, so it is announced here as well.
			private set
			{
				_FilteredResults = value;
				OnPropertyChanged(nameof(FilteredResults));
				OnPropertyChanged(nameof(AllFilteredOut));
				_Popup.ScrollSelectionIntoView();
			}
		}

		public CommandSuggestion? SelectedItem
		{
			get => _SelectedItem;
			set
			{
				_SelectedItem = value;
				OnPropertyChanged(nameof(SelectedItem));
				_Popup.ScrollSelectionIntoView();
			}
		}

		public event EventHandler? Disposed;

		public void Dispose()
		{
			Disposed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Closes only once the committer no longer reports a commit range; a reason set earlier,
		/// such as PathSeparatorTyped, is kept.
		/// </summary>
		public void OnCaretMoved(SourceCoordinates newPosition)
		{
			if (_Committer.TryGetCommitRange(out _) is null)
			{
				if (CloseReason == default)
					CloseReason = CompletionWindowCloseReason.CaretMoved;
				CloseRequested?.Invoke();
			}
		}

		public CompletionWindowCloseReason CloseReason { get; private set; }

		/// <summary>
		/// Tab commits and is marked handled. A path separator or newline closes the popup but
		/// still returns the default result, as does any other character.
		/// </summary>
		public InputInterceptionResult OnCharacterIntercepted(char ch)
		{
			if (ch == '\t')
			{
				CommitSelection();
				return new() { ShouldHandle = true };
			}
			if (ch is '\\' or '/')
			{
				if ((_Triggers & ImpliedTriggerActions.BreakOnPathSeparators) != 0)
					CommitSelection();
				CloseReason = CompletionWindowCloseReason.PathSeparatorTyped;
				CloseRequested?.Invoke();
			}
			else if (ch == '\r' || ch == '\n')
			{
				CloseReason = CompletionWindowCloseReason.NewLineTyped;
				CloseRequested?.Invoke();
			}

			return new();
		}

		public bool OnCompletionKeyIntercepted(CompletionKey key)
		{
			var sel = SelectedItem;
			switch (key)
			{
				case CompletionKey.Up:
					// With no selection the index becomes -2, clamped to 0, so Up selects the
					// first item; at index 0 it stays at 0.
					var prevIndex = System.Math.Max(0, ((sel is not null ? FilteredResults?.IndexOf(e => e == sel) : null) ?? -1) - 1);
					var prev = FilteredResults?.TryGet(prevIndex);
					if (prev is not null)
						SelectedItem = prev;
					return true;
				case CompletionKey.Down:
					// With no selection this is 0; past the end, the selection changes only if
					// TryGet returns a non-null item.
					var nextIndex = ((sel is not null ? FilteredResults?.IndexOf(e => e == sel) : null) ?? -1) + 1;
					var next = FilteredResults?.TryGet(nextIndex);
					if (next is not null)
						SelectedItem = next;
					return true;
			}
			// Keys other than Up and Down are not consumed.
			return false;
		}

		public void RefilterCollection()
		{
			// caretPosition is an offset into the range text, so only the part before the caret is
			// searched.
			var valueRange = _Committer.TryGetCommitRange(out var caretPosition);
			if (valueRange is null)
			{
				ShouldClose = true;
				CloseReason = CompletionWindowCloseReason.TextChanged;
				CloseRequested?.Invoke();
				return;
			}
			var searchText = valueRange.Value.Text[..caretPosition];

			// Example: with prefix "./" and typed "./bu", the search becomes "bu".
			if (_Committer.CommonPrefix is not null && searchText.StartsWith(_Committer.CommonPrefix))
				searchText = searchText[_Committer.CommonPrefix.Length..];
			searchText = _Committer.NormalizeSuggestion(searchText);
			IFilterOperation? filterOperation = null;

			if (searchText.Contains('*'))
				try
				{
					// Example: "*.txt" becomes ".*\.txt". The regex is unanchored, so it matches
					// anywhere in the text; if construction throws, filterOperation stays null and
					// substring matching is used.
					var regex = new Regex(searchText
						.Replace(".", "\\.")
						.Replace("*", ".*"), _Comparison == StringComparison.OrdinalIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None
					);
					filterOperation = new RegexFilterOperation(regex);
				}
				catch
				{
				}

			filterOperation ??= new TextFilterOperation(searchText, _Comparison);

			FilteredResults = _Suggestions.Where(a => filterOperation.Matches(a.Text)).ToArray();
			// Prefers the first result that starts with the search text, else the first result,
			// else null.
			SelectedItem = FilteredResults.FirstOrDefault(a => a.Text.StartsWith(searchText, _Comparison)) ?? FilteredResults.FirstOrDefault();
		}

		public interface IFilterOperation
		{
			bool Matches(string text);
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

			public bool Matches(string text) => text.IndexOf(_SearchText, _Comparison) != -1;
		}

		public class RegexFilterOperation : IFilterOperation
		{
			readonly Regex _Regex;

			public RegexFilterOperation(Regex regex)
			{
				_Regex = regex;
			}

			public bool Matches(string text) => _Regex.IsMatch(text);
		}

		public bool ShouldClose { get; private set; }

		/// <summary>
		/// Closes even when nothing is selected, leaving CloseReason unchanged in that case.
		/// </summary>
		public void CommitSelection()
		{
			if (SelectedItem is not null)
			{
				_Committer.CommitSuggestion(SelectedItem?.Text);
				CloseReason = CompletionWindowCloseReason.CompletionAccepted;
			}

			CloseRequested?.Invoke();
		}

		public void DismissProgrammatically()
		{
			// Overwrites any earlier reason, unlike OnCaretMoved.
			CloseReason = CompletionWindowCloseReason.EditorLostFocus;
			CloseRequested?.Invoke();
		}
	}
}
