/*
 * Adapts an editor document to the caret, selection and text-editing interfaces by forwarding each
 * call to the host's view or text buffer. The constructor subscribes to the editor caret's
 * CaretMoved event and re-raises it as CoordinatesChanged with the new position. It also
 * subscribes to the view's selection changes and re-raises them as SelectionChanged, with this
 * object as sender. Reading or setting the selection, moving the caret, grouping undo steps and
 * replacing text all go straight to the host.
 */
using DravidorDevTools.Editor.Coordinates;
using System;

public class EditorDocument3 : DocumentPositionProvider, IEditorSelection, ICaretPosition, ITextCaret, ITextSelection, ITextEditing, ITextNavigation, ITextHighlight, ITextSource, ChangeSource, IEditorExtension
{
	private readonly FocusState focusState;

	public EditorDocument3(EditorDocument4 document) : base(document)
	{
		// The caret and selection of the editor are passed on as this view's events.
		document.GetCaret().CaretMoved += (sender, e) => CoordinatesChanged?.Invoke(e.Position);
		document.GetView().AddSelectionHandler((sender, e) => SelectionChanged?.Invoke(this, e));
	}

	public SourceRange SelectionRange
	{
	  get
	  {
		return this.host.GetView().GetSelection();
	  }
	  set
	  {
		this.host.GetView().SetSelection(value);
	  }
	}

	public event Action<SourceCoordinates> CoordinatesChanged;

	public FocusState Owner => focusState;

	[System.Runtime.CompilerServices.SpecialName]
	SourceCoordinates ICaretPosition.GetCaret()
	{
		return GetCaretCoordinates();
	}

	[System.Runtime.CompilerServices.SpecialName]
	void ICaretPosition.SetCaret(SourceCoordinates coordinates)
	{
		host.GetView().SetCaret(coordinates);
	}

	public event EventHandler<ValueChangedArgs> ErrorReported;

	public event EventHandler<SelectionChangedArgs2> SelectionChanged;

	public IDisposable BeginUndoGroup(string name = null)
	{
	  // Returns null when there is no host or the host has no text buffer, so callers must allow
	  // for a null scope.
	  return host?.GetTextBuffer()?.BeginEdit();
	}

	public string GetLineEnding(int line)
	{
	  // The ending is decided per line: CRLF only when that line ends with CRLF, otherwise "\n".
	  if (host.GetTextBuffer().GetLine(line).EndsWithCrLf)
	  {
		return "\r\n";
	  }
	  return "\n";
	}

	public void ReplaceText(SourceRange range, string text)
	{
	  // Sends a one-edit batch to the buffer, with this object as the edit's source.
	  host.GetTextBuffer().ApplyEditBatch(this, new TextEdit(range, text));
	}
}
