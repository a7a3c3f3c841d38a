using System;
using System.Linq;
using Avalonia.Controls;
using DravidorDevTools.Editor.Coordinates;

namespace GardaTec.Suggestions
{
	/// <summary>
	/// The list of code suggestions that a source editor shows below the word being completed: the
	/// suggestions that match the word typed so far, the best match selected; the editor hands it
	/// the caret moves, typed characters and navigation keys while it is open.
	/// </summary>
	public class SmartSuggestionListPopup : Border
	{
		readonly ListBox _List;

		public SmartSuggestionListPopup(ISuggestionOutline list, ErrorReporter2 owner, int maxHeight)
		{
			_List = new ListBox { MaxHeight = maxHeight, MinWidth = 200 };
			Child = _List;
			Controller = new ControllerImpl(this, (CompletionListController)list, owner);
			_List.DoubleTapped += (sender, e) => Controller.CommitSelection();
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : ICompletionModel
		{
			readonly SmartSuggestionListPopup _Popup;
			readonly CompletionListController _List;
			readonly ErrorReporter2 _Owner;
			int[] _Shown = Array.Empty<int>();

			public ControllerImpl(SmartSuggestionListPopup popup, CompletionListController list, ErrorReporter2 owner)
			{
				_Popup = popup;
				_List = list;
				_Owner = owner;
				RefilterCollection();
			}

			/// <summary>Where the completed word starts; the list opens below it.</summary>
			public SourceCoordinates Anchor => _List.Session.Position;

			public object Control => _Popup;

			public event Action CloseRequested;

			/// <summary>The list follows the word; moving the caret before the word closes it.</summary>
			public void OnCaretMoved(SourceCoordinates caret)
			{
				if (caret < Anchor)
					CloseRequested?.Invoke();
				else
					RefilterCollection();
			}

			/// <summary>
			/// A character of an identifier goes into the word; any other one (Tab, Enter, '(', ';'...)
			/// may commit the selected suggestion, as the session decides, and closes the list then.
			/// </summary>
			public InterceptResult OnCharacterIntercepted(char ch)
			{
				if (CharClassifier.IsIdentifierChar(ch))
					return default(InterceptResult);
				int index = SelectedIndex;
				string text = index < 0 ? null : _List.Filter.Items[index].GetInsertionText();
				bool isPartial = !string.Equals(_List.Filter.FilterText, text, StringComparison.OrdinalIgnoreCase);
				InterceptResult result = _List.Session.HandleCommitKey(text, ch, index, isPartial, out bool handled);
				if (handled || ch == '\b')
					CloseRequested?.Invoke();
				return result;
			}

			public bool OnCompletionKeyIntercepted(CompletionKey key)
			{
				int count = _Shown.Length;
				if (count == 0)
					return false;
				int page = Math.Max(1, (int)(_Popup._List.MaxHeight / 20));
				int current = _Popup._List.SelectedIndex;
				int next = key switch
				{
					CompletionKey.Up => current - 1,
					CompletionKey.Down => current + 1,
					CompletionKey.PageUp => current - page,
					CompletionKey.PageDown => current + page,
					CompletionKey.Home => 0,
					_ => count - 1,
				};
				_Popup._List.SelectedIndex = Math.Max(0, Math.Min(count - 1, next));
				_Popup._List.ScrollIntoView(_Popup._List.SelectedIndex);
				return true;
			}

			/// <summary>Inserts the selected suggestion in place of the word and closes the list.</summary>
			public void CommitSelection()
			{
				int index = SelectedIndex;
				try
				{
					if (index >= 0)
						_List.Session.TryCommitSuggestion(_List.Filter.Items[index].GetInsertionText(), index, true, '\t');
				}
				catch (Exception ex)
				{
					_Owner?.ReportException(ex);
				}
				CloseRequested?.Invoke();
			}

			/// <summary>Shows the suggestions matching the word at the anchor now; none left closes the list.</summary>
			public void RefilterCollection()
			{
				_List.Filter.FilterText = _List.Session.GetCurrentSelection().Word;
				_Shown = _List.Filter.GetMatchingIndexes();
				_Popup._List.ItemsSource = _Shown.Select(i => _List.Filter.Items[i].DisplayText).ToArray();
				if (_Shown.Length == 0)
				{
					CloseRequested?.Invoke();
					return;
				}
				_Popup._List.SelectedIndex = 0;
			}

			/// <summary>The index in the suggestions of the selected row, or -1.</summary>
			int SelectedIndex
			{
				get
				{
					int row = _Popup._List.SelectedIndex;
					return row >= 0 && row < _Shown.Length ? _Shown[row] : -1;
				}
			}

			public void Dispose() => _List.Dispose();
		}
	}
}
