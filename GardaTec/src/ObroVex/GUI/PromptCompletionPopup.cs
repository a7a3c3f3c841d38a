/*
 * Runs the completion popup for "@" references typed into a prompt editor. ModelImpl owns the
 * popup control and a ReferenceSearchViewModel built from the file's parse output, and the editor
 * feeds it caret moves, typed characters and navigation keys. The text from the starting
 * coordinates to the caret must stay one "@" reference token, otherwise CloseRequested is raised.
 * Committing raises ReferenceCommitted and then replaces that token with "@title ", putting the
 * title in brackets when it contains a space.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Dravidor.Core.Tools;
using ObroVex.Session;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

namespace ObroVex.GUI
{
	public partial class PromptCompletionPopup : UserControl
	{
		public PromptCompletionPopup(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }

		/// <summary>
		/// A double-tap commits the selected item; any exception is reported here instead of
		/// leaving the UI event handler.
		/// </summary>
		private void ListBox_MouseDoubleClick(object sender, TappedEventArgs e)
		{
			try
			{
				Model.CommitSelection();
			}
			catch (Exception ex)
			{
				ErrorReporter2.ReportException(this, ex);
			}
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl, ICompletionModel, IDisposable
		{
			readonly PromptCompletionPopup _Popup;
			readonly SourceCoordinates _StartingCoordinates;
			readonly EditorDocument5 _Document;
			readonly AIEditingEngine _Engine;
			/// <summary>
			/// Set by Dispose so that characters arriving afterwards pass through untouched.
			/// </summary>
			bool _Dismissed;

			public ModelImpl(SourceCoordinates startingCoordinates, EditorDocument5 document, AIEditingEngine engine, DocumentPath docPath, string rawText)
			{
				_Popup = new PromptCompletionPopup(this);

				_StartingCoordinates = startingCoordinates;
				_Document = document;
				_Engine = engine;

				// If the snapshot or its parse output is missing, the view model receives null
				// contents.
				var snapshot = engine.WorkspaceServices.ProvideFileSnapshot(docPath, false, default(DocumentPath));
				DocumentSnapshot docContents = snapshot?.SourceInfo?.ParseOutput;

				Suggestions = new ReferenceSearchViewModel(engine, docPath, rawText, docContents);
			}

			public ReferenceSearchViewModel Suggestions { get; }
			public object Control => _Popup;

			public event Action CloseRequested;
			public event EventHandler Dismissed;

			public void Dispose()
			{
				_Dismissed = true;
				Suggestions.Dispose();
				Dismissed?.Invoke(this, EventArgs.Empty);
			}

			public void OnCaretMoved(SourceCoordinates newCoordinates)
			{
				// Moving to another line, or left of where the "@" started, ends completion at
				// once.
				if (newCoordinates.Line != _StartingCoordinates.Line || newCoordinates.CharOffset < _StartingCoordinates.CharOffset)
				{
					CloseRequested?.Invoke();
					return;
				}

				if (!IsSingleCompletableToken(newCoordinates, out _))
					CloseRequested?.Invoke();
			}

			public InterceptResult OnCharacterIntercepted(char testedChar)
			{
				// A default InterceptResult does not cancel the keystroke, so the editor handles
				// it normally.
				if (_Dismissed)
					return default(InterceptResult);

				switch (testedChar)
				{
					// Tab, CR and LF commit and cancel the key, so the character never reaches the
					// buffer.
					case '\t':
					case '\r':
					case '\n':
						CommitSelection();
						return new InterceptResult { ShouldCancelEvent = true };
				}
				return default(InterceptResult);
			}

			public event EventHandler<PromptReferenceEventArgs> ReferenceCommitted;

			public void CommitSelection()
			{
				// rng spans the typed token, "@" included; if it is no longer a single token
				// nothing is inserted, but the popup is still asked to close.
				if (IsSingleCompletableToken(_Document.GetCurrentSnapshot().GetCurrentCaretCoordinates(), out var rng))
				{
					var fragment = Suggestions?.SelectedItem?.Title;
					if (fragment != null)
					{
						// For example, the title "My File" becomes "[My File]" and the inserted
						// text is "@[My File] ".
						if (fragment.Contains(" "))
							fragment = $"[{fragment}]";

						PromptBasedReference committed = Suggestions?.SelectedItem?.ToReference();
						if (committed != null)
							ReferenceCommitted?.Invoke(this, new PromptReferenceEventArgs(committed));

						_Document.GetTextBuffer().ApplyTextChanges(null, new[] { new TextEdit(rng, $"@{fragment} ", ReplaceMode.Neutral) });
					}
				}
				CloseRequested?.Invoke();
			}

			public void Cancel()
			{
				CloseRequested?.Invoke();
			}

			public bool OnCompletionKeyIntercepted(CompletionKey intercepted)
			{
				Suggestions.Navigate(intercepted);
				// Always reports the key as consumed, so arrow keys move the list selection and
				// not the caret.
				return true;
			}

			public void RefilterCollection()
			{
				var fragment = TextExtractor.GetText(_Document.GetTextBuffer(), new SourceRange(_StartingCoordinates, _Document.GetCurrentSnapshot().GetCurrentCaretCoordinates()));
				// The leading "@" is stripped so the filter sees only the typed name.
				Suggestions.ApplyFilter(fragment.TrimStart('@'));
			}

			/// <summary>
			/// Sets rng even when it returns false. The token counts as single only if
			/// ReadReferenceId moves index to the end of the text, so any trailing text after the
			/// id fails.
			/// </summary>
			bool IsSingleCompletableToken(SourceCoordinates nextCoordinates, out SourceRange rng)
			{
				var text = TextExtractor.GetText(_Document.GetTextBuffer(), rng = new SourceRange(_StartingCoordinates, nextCoordinates));
				if (!text.StartsWith("@"))
					return false;
				int index = 0;
				PromptReferenceExpander.ReadReferenceId(text, ref index);
				if (index < text.Length)
					return false;
				return true;
			}
		}
	}
}
