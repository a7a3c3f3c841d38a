using DravidorDevTools.Editor.Coordinates;
using System;

public class EditorDocument3 : DocumentPositionProvider, IEditorSelection, ICaretPosition, ITextCaret, ITextSelection, ITextEditing, ITextNavigation, ITextHighlight, ITextSource, ChangeSource, IEditorExtension
{
	private readonly FocusState focusState;

	public EditorDocument3(EditorDocument4 document) : base(document)
	{
		// The caret and selection of the editor are passed on as this view's events.
		document.GetCaret().CaretMoved += (sender, e) => CoordinatesChanged?.Invoke(e.Position);
		document.wt().AddSelectionHandler((sender, e) => SelectionChanged?.Invoke(this, e));
	}

	public SourceRange SelectionRange
	{
	  get
	  {
		return this.host.wt().qs4();
	  }
	  set
	  {
		this.host.wt().yi4(value);
	  }
	}

	public event Action<SourceCoordinates> CoordinatesChanged;

	public FocusState Owner => focusState;

	[System.Runtime.CompilerServices.SpecialName]
	SourceCoordinates ICaretPosition.z4v()
	{
		return GetCaretCoordinates();
	}

	[System.Runtime.CompilerServices.SpecialName]
	void ICaretPosition.tgo1(SourceCoordinates coordinates)
	{
		host.wt().SetCaret(coordinates);
	}

	public event EventHandler<ValueChangedArgs> ErrorReported;

	public event EventHandler<SelectionChangedArgs2> SelectionChanged;

	public IDisposable mz5(string name = null)
	{
	  return host?.nd6()?.BeginEdit();
	}

	/// <summary>
	/// Returns the line ending this line uses, so inserted text matches the line's existing style.
	/// </summary>
	public string uv4(int line)
	{
	  if (host.nd6().zn5(line).pp03)
	  {
		return "\r\n";
	  }
	  return "\n";
	}

	/// <summary>
	/// The cast assumes the document's text object is a DocumentEditor; any other type throws
	/// InvalidCastException.
	/// </summary>
	public void ya2(SourceRange range, string text)
	{
	  ((DocumentEditor)host.nd6()).zw3(this, new TextEdit(range, text));
	}
}
