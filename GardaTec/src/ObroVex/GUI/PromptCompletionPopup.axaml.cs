/*
 * Shows "@"-prefixed reference completions as a popup over an editor document, with a model that
 * builds the popup itself and fills suggestions from a file snapshot. The model watches the text
 * from the starting coordinates to the caret and raises CloseRequested when the caret leaves that
 * line, moves before the start, or the text stops being one completable token. Enter, Tab, newline
 * or a double-click commit the selected item: ReferenceCommitted is raised, then the token is
 * replaced. Dispose marks the model dismissed so that later characters are ignored.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RallaNor.GUI;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Commands;
using Dravidor.GUI.Portable.Extensions;
using System;
using ObroVex.Session;
using RallaNor.GUI.Editor;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

namespace ObroVex.GUI
{
	public partial class PromptCompletionPopup : UserControl
	{
		public PromptCompletionPopup(ModelImpl model)
		{
			Model = model;
			InitializeComponent(true);
		}

		public ModelImpl Model { get; }

		private void ListBox_MouseDoubleClick(object sender, TappedEventArgs e)
		{
			try
			{
				Model.CommitSelection();
			}
			catch (Exception exc)
			{
				this.ShowError(exc);
			}
		}
		public class ModelImpl : NotifyPropertyChangedImpl, IReferenceCompletionPopupModel
		{
			private readonly SourceCoordinates _StartingCoordinates;
			private readonly PromptCompletionPopup _Popup;
			private readonly IHyperEditorDocument _Document;
			private readonly AIEngine _Engine;
			private bool _Dismissed;

			public ModelImpl(SourceCoordinates startingCoordinates, IHyperEditorDocument document, AIEngine engine, DocumentPath path, string text)
			{
				_Popup = new PromptCompletionPopup(this);
				_StartingCoordinates = startingCoordinates;
				_Document = document;
				_Engine = engine;
				// Blocks the calling thread until the snapshot is ready, because the suggestion
				// object is built from it here.
				var snapshot = engine.WorkspaceManager.ProvideFileSnapshot(path, false, default).GetAwaiter().GetResult().Result;
				Suggestions = new ReferenceSuggestionObject(_Engine, path, text, snapshot);
			}

			public ReferenceSuggestionObject Suggestions { get; }
			public object Control => _Popup;

			public event Action CloseRequested;

			public event EventHandler Dismissed;

			public void Dispose()
			{
				_Dismissed = true;
				Suggestions.Dispose();
				Dismissed?.Invoke(this, EventArgs.Empty);
			}

			public void OnCaretMoved(SourceCoordinates caret)
			{
				// Moving to another line or left of the starting point ends completion at once.
				if (caret.Line != _StartingCoordinates.Line || caret.CharOffset < _StartingCoordinates.CharOffset)
				{
					CloseRequested?.Invoke();
					return;
				}
				if (!IsSingleCompletableToken(caret, out var range))
					CloseRequested?.Invoke();
			}

			public CharacterInterceptionResult OnCharacterIntercepted(char ch)
			{
				// Once disposed, the default result leaves the character to the editor.
				if (_Dismissed)
					return default;
				switch (ch)
				{
					case '\r':
					case '\t':
					case '\n':
						CommitSelection();
						return new CharacterInterceptionResult { IsCompletionCharacter = true };
				}
				return default;
			}

			public event EventHandler<ReferenceCommittedEventArgs> ReferenceCommitted;

			
			public void CommitSelection()
			{
				if (IsSingleCompletableToken(_Document.Selection.Caret, out var range))
				{
					var item = Suggestions?.SelectedItem?.DisplayText;
					if (item != null)
					{
						// A name such as "My File" becomes "[My File]", so the inserted text reads
						// as one bracketed reference.
						if(item.Contains(" "))
							item = "[" + item + "]";
						var reference = Suggestions?.SelectedItem?.ProvideReference();
						if (reference != null)
						{
							ReferenceCommitted?.Invoke(this, new ReferenceCommittedEventArgs(reference));
						}
						// Replaces everything from the start to the caret; the trailing space ends
						// the token in the document.
						_Document.Edit(null, () => new[] { new CoordinateRange(range, "@" + item + " ", Dravidor.GUI.Portable.Controls.HyperGrid.ColumnAdjustmentBehavior.AutoExpand) });
					}
				}
				// Raised even when nothing was inserted, so a commit attempt always closes the
				// popup.
				CloseRequested?.Invoke();
			}

			public void Cancel() => CloseRequested?.Invoke();

			public bool OnCompletionKeyIntercepted(CompletionKey key)
			{
				Suggestions.Notify(key);
				// Always true, so the popup consumes every completion key it is given.
				return true;
			}

			public void RefilterCollection()
			{
				var text = _Document.GetText(new SourceRange(_StartingCoordinates, _Document.Selection.Caret));
				// Text "@foo" filters with "foo".
				Suggestions.RefilterCollection(text.TrimStart('@'));
			}

			private bool IsSingleCompletableToken(SourceCoordinates coordinates, out SourceRange range)
			{
				var text = _Document.GetText(range = new SourceRange(_StartingCoordinates, coordinates));
				if (!text.StartsWith("@"))
					return false;
				int p = 0;
				// The method returns true only when ConsumeIdentifier, started at index 0, reaches
				// the end of the text.
				CommonTextUtilities.ConsumeIdentifier(text, ref p);
				if (p < text.Length)
					return false;
				return true;
			}
		}
	}
}
