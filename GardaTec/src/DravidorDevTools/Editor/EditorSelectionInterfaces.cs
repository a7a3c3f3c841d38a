using System;
using DravidorDevTools.Editor.Coordinates;

// The views that a source document gives of its editor's text and caret (EditorDocument3 and
// DocumentPositionProvider implement them over an EditorDocument5).

/// <summary>The caret: GetCaret reads where it is, SetCaret moves it.</summary>
public interface ICaretPosition
{
	SourceCoordinates GetCaret();
	void SetCaret(SourceCoordinates position);
}

/// <summary>The editor of a document as its language backend and commands see it: the caret, the selection and edits.</summary>
public interface IEditorSelection : ICaretPosition
{
	SourceRange SelectionRange { get; set; }
	event Action<SourceCoordinates> CoordinatesChanged;
	/// <summary>Groups the edits made until the result is disposed into one undo step.</summary>
	IDisposable BeginUndoGroup(string name = null);
	/// <summary>The line ending of a line.</summary>
	string GetLineEnding(int line);
	/// <summary>Replaces the text of a range.</summary>
	void ReplaceText(SourceRange range, string text);
}

/// <summary>Where the caret is.</summary>
public interface ITextCaret
{
	SourceCoordinates GetCaretCoordinates();
}

/// <summary>The lines of the text around a position.</summary>
public interface ITextSelection
{
	LineInfo GetLineInfo(SourceCoordinates coordinates);
}

/// <summary>The text, read by ranges, lines and offsets.</summary>
public interface ITextSource
{
	int LineCount { get; }
	string GetText(SourceRange range, bool throwOnError = true);
	int GetLineOffset(int line);
	SourceCoordinates GetCoordinates(int offset);
	int GetOffset(SourceCoordinates coordinates);
}

/// <summary>Marks the views of a text that edit it.</summary>
public interface ITextEditing
{
}

/// <summary>Marks the views of a text that navigate in it.</summary>
public interface ITextNavigation
{
}

/// <summary>Marks the views of a text that highlight ranges of it.</summary>
public interface ITextHighlight
{
}

/// <summary>What an editor bar of a document is attached to.</summary>
public interface IEditorExtension
{
}

/// <summary>A value that changed: an error reported by the editor of a document.</summary>
public class ValueChangedArgs : EventArgs
{
	public ValueChangedArgs(object value) => Value = value;

	public object Value { get; }
}

/// <summary>Reading words and lines of a text through its caret and selection views.</summary>
public static class TextHelpers
{
	/// <summary>
	/// The identifier at <paramref name="position"/> (or just before it), and its range; isPartial
	/// is set when the position is inside the word rather than at its end. Null when there is none.
	/// </summary>
	public static string GetWordAt(ICaretPosition caret, SourceCoordinates position, ref SourceRange range, ref bool isPartial, object options)
	{
		var source = caret as ITextSource;
		string line = source?.GetText(new SourceRange(new SourceCoordinates(position.Line, 0), new SourceCoordinates(position.Line, int.MaxValue)), false);
		if (line == null || position.CharOffset > line.Length)
		{
			range = SourceRange.MakeEmpty(position);
			return null;
		}
		int start = position.CharOffset, end = position.CharOffset;
		while (start > 0 && CharClassifier.IsIdentifierChar(line[start - 1]))
			start--;
		while (end < line.Length && CharClassifier.IsIdentifierChar(line[end]))
			end++;
		range = SourceRange.MakeSingleLine(position.Line, start, end);
		isPartial = end > position.CharOffset;
		return end > start ? line.Substring(start, end - start) : null;
	}

	/// <summary>What is formatted when nothing is selected: the line of the caret.</summary>
	public static SourceRange GetDefaultFormatRange(ITextSelection selection)
	{
		var caret = (selection as ITextCaret)?.GetCaretCoordinates() ?? SourceCoordinates.Invalid;
		return caret.Valid ? new SourceRange(new SourceCoordinates(caret.Line, 0), new SourceCoordinates(caret.Line, int.MaxValue)) : SourceRange.Invalid;
	}

	/// <summary>The width of a tab in the text's editing settings.</summary>
	public static int GetTabWidth(ITextSelection selection) => ((selection as DocumentPositionProvider)?.EditingParameters ?? DravidorDevTools.Editor.Interfaces.EditingParameters.Default).Indentation.TabSize;
}

/// <summary>What creates the popups that the elements of an editor line show (the scope popups of code annotations).</summary>
public interface IElementSourceOwner
{
	/// <summary>The popup control for the model, or null if this owner makes none for it.</summary>
	object CreatePopup(IItemsProvider model);
}
