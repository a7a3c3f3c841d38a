using System;
using System.Collections.Generic;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;

/// <summary>
/// Told of every line of a document that was tokenized, to add what the tokens alone do not show
/// (glyphs, anchors on the tokens).
/// </summary>
public interface IDocumentBackend
{
	void OnLineTokenized(LineTokenizedEventArgs line);
}

/// <summary>
/// A line of a document that was just tokenized: its index, its tokens, and ways to place markers
/// and anchors in it.
/// </summary>
public class LineTokenizedEventArgs : EventArgs
{
	readonly EditorDocument5 _Document;

	public LineTokenizedEventArgs(EditorDocument5 document, int line, LexToken[] tokens)
	{
		_Document = document;
		Line = line;
		Tokens = tokens;
	}

	/// <summary>The index of the line.</summary>
	public int Line { get; }

	public LexToken[] Tokens { get; }

	/// <summary>
	/// Shows the markers (glyphs, buttons) at the given offset of the line for as long as the edit
	/// session lasts; int.MaxValue puts them after the end of the line.
	/// </summary>
	public void AddMarkers(int offset, EditSession session, IEnumerable<object> markers)
	{
		foreach (var marker in markers)
			session.AddMarker(_Document, new SourceCoordinates(Line, offset), marker);
	}

	/// <summary>
	/// An anchor at the offset of the line that moves with the text; a Start anchor stays with the
	/// text after it and an End anchor with the text before it.
	/// </summary>
	public LineSegment3 CreateAnchor(int offset, AnchorKind kind, object owner)
		=> _Document.CreateAnchor(new SourceCoordinates(Line, offset), kind == AnchorKind.Start ? AnchorStickiness.StickToNext : AnchorStickiness.StickToPrevious, owner);
}

public enum AnchorKind
{
	Start,
	End,
}

/// <summary>
/// An object that owns anchors placed in a document (the anchors name it as their owner).
/// </summary>
public abstract class AnchorOwnerBase
{
}

/// <summary>
/// What the language says about a token of the text (ChunkSource.Flags, also named ChunkFlags).
/// </summary>
[Flags]
public enum TokenFlags
{
	None = 0,
	/// <summary>A name (of a variable, function, type...): word selection takes the whole token.</summary>
	Identifier = 1,
	/// <summary>Typing this token opens the suggestion list (e.g. '.' or '->').</summary>
	SuggestionTrigger = 2,
}

/// <summary>
/// A click on the text with modifier keys, as the view passes it to the document's backend.
/// </summary>
public class ClickModifiersArgs : EventArgs
{
	public ClickModifiersArgs(object position, bool hasModifier)
	{
		Position = position;
		HasModifier = hasModifier;
	}

	/// <summary>Where the click was, as the view's hit test takes it.</summary>
	public object Position { get; }
	public bool HasModifier { get; }
	/// <summary>Set by a backend that handled the click.</summary>
	public bool Handled { get; set; }
}

/// <summary>
/// Indents a new line: it is given the indentation the backend computed and the editing settings.
/// </summary>
public delegate void IndentationEdit(string indent, EditingParameters parameters);
