using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// What an editor shows on top of its document for one task (the review of an AI edit, the
/// annotations of an outline, search highlights): the highlights and objects attached to it, the
/// tags of its lines, the markers placed in its text, the lines of its earlier text (a snapshot)
/// mapped to the lines they became, and how selections are made in it. The view reads these to
/// draw them; disposing the session takes all of them away.
/// </summary>
public class EditSession : IDisposable
{
	readonly List<object> _Attached = new List<object>();
	readonly Dictionary<object, List<object>> _LineTags = new Dictionary<object, List<object>>();
	readonly List<(SourceCoordinates Position, object Marker)> _Markers = new List<(SourceCoordinates, object)>();
	readonly Dictionary<int, int> _NewToOld = new Dictionary<int, int>();
	readonly Dictionary<int, int> _OldToNew = new Dictionary<int, int>();
	int _UpdateDepth;
	ViewUpdateFlags _PendingUpdate;
	bool _Disposed;

	public EditSession(EditorDocument5 document)
	{
		Document = document;
	}

	public EditorDocument5 Document { get; }
	public TextSnapshot Snapshot { get; private set; }
	public ISelectionPolicy SelectionPolicy { get; private set; }
	public IReadOnlyList<object> Attached => _Attached;

	/// <summary>Raised when the view should show the session again.</summary>
	public event EventHandler<ViewUpdateFlags> Invalidated;

	/// <summary>
	/// Until the returned object is disposed the changes are collected, and the view is told once.
	/// </summary>
	public IDisposable BeginUpdate(bool redrawWhenDone)
	{
		_UpdateDepth++;
		return new DisposeHelper(() =>
		{
			if (--_UpdateDepth == 0 && (redrawWhenDone || _PendingUpdate != ViewUpdateFlags.None))
				Invalidate(_PendingUpdate | ViewUpdateFlags.Redraw);
		});
	}

	public void Invalidate(ViewUpdateFlags flags)
	{
		if (_UpdateDepth > 0)
		{
			_PendingUpdate |= flags;
			return;
		}
		_PendingUpdate = ViewUpdateFlags.None;
		if (flags == ViewUpdateFlags.None)
			return;
		Invalidated?.Invoke(this, flags);
		Document.InvalidateMargins();
	}

	/// <summary>
	/// A copy of the document's text as it is now, which the session keeps showing after the
	/// document is edited.
	/// </summary>
	public TextSnapshot CreateSnapshot() => Snapshot = new TextSnapshot(this, Document);

	/// <summary>Shows an object (a highlight, an outline of the changes) until the session ends.</summary>
	public void Attach(object item)
	{
		_Attached.Add(item);
		Invalidate(ViewUpdateFlags.Highlights);
	}

	/// <summary>Tags a line of the document, or a line of the snapshot.</summary>
	public void SetLineTag(int line, object tag) => AddTag(line, tag);

	public void SetLineTag(LineSegment2 line, object tag) => AddTagTo(line, tag);

	public void AddTag(int line, object tag) => AddTagTo(line, tag);

	void AddTagTo(object key, object tag)
	{
		if (!_LineTags.TryGetValue(key, out var tags))
			_LineTags[key] = tags = new List<object>();
		tags.Add(tag);
		Invalidate(ViewUpdateFlags.Highlights);
	}

	public IEnumerable<object> GetLineTags(int line) => _LineTags.TryGetValue(line, out var tags) ? tags : Enumerable.Empty<object>();

	internal IEnumerable<object> GetLineTags(LineSegment2 line) => _LineTags.TryGetValue(line, out var tags) ? tags : Enumerable.Empty<object>();

	/// <summary>Records that a line of the document (new) shows what a line of the snapshot (old) was.</summary>
	public void MapLine(int newLine, int oldLine)
	{
		_NewToOld[newLine] = oldLine;
		_OldToNew[oldLine] = newLine;
	}

	public int? GetOldLine(int newLine) => _NewToOld.TryGetValue(newLine, out var l) ? l : null;
	public int? GetNewLine(int oldLine) => _OldToNew.TryGetValue(oldLine, out var l) ? l : null;

	/// <summary>Places a marker (such as the deleted text) at a position of a document.</summary>
	public void AddMarker(EditorDocument5 document, SourceCoordinates position, object marker)
	{
		// A line is tokenized again after each change; the marker it hands again is kept once.
		if (_Markers.Any(m => m.Position == position && Equals(m.Marker, marker)))
			return;
		_Markers.Add((position, marker));
		Invalidate(ViewUpdateFlags.Relayout);
	}

	public IEnumerable<object> GetMarkers(int line) => _Markers.Where(m => m.Position.Line == line).Select(m => m.Marker);

	public void SetSelectionPolicy(ISelectionPolicy policy) => SelectionPolicy = policy;

	public void Dispose()
	{
		if (_Disposed)
			return;
		_Disposed = true;
		foreach (var item in _Attached.OfType<IDisposable>())
			item.Dispose();
		_Attached.Clear();
		_LineTags.Clear();
		_Markers.Clear();
		_NewToOld.Clear();
		_OldToNew.Clear();
		Snapshot = null;
		Invalidated?.Invoke(this, ViewUpdateFlags.Redraw | ViewUpdateFlags.Relayout);
		Document.InvalidateMargins();
	}
}

[Flags]
public enum ViewUpdateFlags
{
	None = 0,
	Redraw = 1,
	Highlights = 2,
	Relayout = 4,
}

public enum AdornmentKind
{
	FullLine,
	Text,
}

/// <summary>
/// The text of a document as it was when an edit session took it: a read-only document that the
/// session's highlights and line tags can refer to after the document changed.
/// </summary>
public class TextSnapshot : EditorDocument5
{
	readonly EditSession _Session;

	public TextSnapshot(EditSession session, EditorDocument5 source)
		: base(source.Owner, new TextBuffer(source.GetModel().GetText()), true, null, null)
	{
		_Session = session;
	}

	public LineSegment2 CreateLineSegment(int line, AdornmentKind kind) => new LineSegment2(_Session, line, kind);
}

/// <summary>
/// A line of the text an edit session shows from its snapshot, which tags, markers and the lines
/// of the document can be matched to.
/// </summary>
public class LineSegment2 : KeyboardInputInfo
{
	readonly EditSession _Session;

	public LineSegment2(EditSession session, int line, AdornmentKind kind)
	{
		_Session = session;
		Line = line;
		Kind = kind;
	}

	public int Line { get; }
	public AdornmentKind Kind { get; }

	public IEnumerable<object> GetTags(bool includeLineTags) => includeLineTags ? _Session.GetLineTags(this) : Enumerable.Empty<object>();

	/// <summary>The line of the document that this line of the snapshot became, if any.</summary>
	public KeyboardInputInfo GetCounterpart()
	{
		var line = _Session.GetNewLine(Line);
		return line.HasValue ? new DocumentLine(_Session, line.Value) : null;
	}

	/// <summary>
	/// A marker showing the text deleted from this line at the given offset.
	/// </summary>
	public DeletionMarker CreateDeletionMarker(int offset, int length, IDetailSource detail)
	{
		var text = _Session.Snapshot?.GetModel().GetLine(Line).Text;
		if (text == null || offset < 0 || offset + length > text.Length)
			return null;
		return new DeletionMarker(text.Substring(offset, length), detail);
	}

	class DocumentLine : KeyboardInputInfo
	{
		readonly EditSession _Session;
		readonly int _Line;

		public DocumentLine(EditSession session, int line)
		{
			_Session = session;
			_Line = line;
		}

		public IEnumerable<object> GetTags(bool includeLineTags) => includeLineTags ? _Session.GetLineTags(_Line) : Enumerable.Empty<object>();

		public KeyboardInputInfo GetCounterpart()
		{
			var line = _Session.GetOldLine(_Line);
			return line.HasValue ? new LineSegment2(_Session, line.Value, AdornmentKind.FullLine) : null;
		}
	}
}

/// <summary>
/// A line as the view lays it out: the tags on it and the line it is shown side by side with.
/// </summary>
public interface KeyboardInputInfo
{
	IEnumerable<object> GetTags(bool includeLineTags);
	KeyboardInputInfo GetCounterpart();
}

/// <summary>
/// Text deleted from a line, shown where it was until the deletion is accepted or rejected.
/// </summary>
public class DeletionMarker
{
	public DeletionMarker(string text, IDetailSource detail)
	{
		Text = text;
		Detail = detail;
	}

	public string Text { get; }
	public IDetailSource Detail { get; }
	public bool IsResolved { get; private set; }

	public void SetResolved(bool resolved) => IsResolved = resolved;
}

/// <summary>Gives the details the view shows about a change (e.g. how it is highlighted).</summary>
public interface IDetailSource
{
}

/// <summary>How a view lets the user select text in an edit session (e.g. in one side of a split view).</summary>
public interface ISelectionPolicy
{
}

/// <summary>The lines selected together on the two sides of a split view.</summary>
public struct ReviewSelectionPair
{
	public readonly KeyboardInputInfo Old, New;

	public ReviewSelectionPair(KeyboardInputInfo oldLine, KeyboardInputInfo newLine)
	{
		Old = oldLine;
		New = newLine;
	}
}

/// <summary>The selection of a document that a review works with.</summary>
public class ReviewSelectionModel
{
	readonly EditorDocument5 _Document;

	public ReviewSelectionModel(EditorDocument5 document)
	{
		_Document = document;
	}

	public EditorDocument5.Selection GetSelection() => _Document.GetSelection();
}

/// <summary>A position given by the markers of its start and its end.</summary>
public struct SourceCaret
{
	public readonly ReviewMarker Start, End;

	public SourceCaret(ReviewMarker start, ReviewMarker end)
	{
		Start = start;
		End = end;
	}
}

/// <summary>Told when a region of the view is folded or unfolded by someone else.</summary>
public interface ICollapseCallback
{
}

/// <summary>An edit that can be undone as one step.</summary>
public interface IUndoContext
{
}

/// <summary>Gives the undo step of the edits it made.</summary>
public interface IUndoProvider
{
}

/// <summary>A line tag that tells the diff status of the line.</summary>
public interface IDiffTag
{
}

/// <summary>A line tag that tells how the line's overlay is drawn.</summary>
public interface IOverlayStyle
{
}

/// <summary>A line tag that gives the overlay of the line.</summary>
public interface IOverlayProvider<T>
{
}

/// <summary>A line tag of a changed line.</summary>
public interface IChangeTag
{
}

/// <summary>
/// The two bars an AI edit shows above its editor: the header with the summary of the edit and
/// the toolbar with its commands.
/// </summary>
public struct SessionBarViews
{
	public readonly object PrimaryView, SecondaryView;

	public SessionBarViews(object primaryView, object secondaryView)
	{
		PrimaryView = primaryView;
		SecondaryView = secondaryView;
	}

	public object ncAttachedToolbar => PrimaryView;
	public object ncAttachedStageMarker => SecondaryView;
}

/// <summary>
/// Matches the unchanged lines of two versions of a text, from the changes between them.
/// </summary>
public static class LineMapping
{
	public delegate void Callback(int oldLine, int newLine);

	/// <summary>
	/// Walks through the changes in order; each step gives the unchanged lines before the next
	/// change (or before the end), which are the same line in both versions.
	/// </summary>
	public struct Tracker
	{
		int _NextOld, _NextNew;

		public UnchangedLines FromRange(TokenDiff.TokenRange range) => Advance(range.OldStart, range.NewStart, range.OldStart + range.OldLength, range.NewStart + range.NewLength);

		/// <summary>The lines before a line changed in place; the line itself is not included.</summary>
		public UnchangedLines FromLines(int oldLine, int newLine) => Advance(oldLine, newLine, oldLine + 1, newLine + 1);

		public UnchangedLines FromEnd(int oldLineCount, int newLineCount) => Advance(oldLineCount, newLineCount, oldLineCount, newLineCount);

		UnchangedLines Advance(int oldStop, int newStop, int oldNext, int newNext)
		{
			var result = new UnchangedLines(_NextOld, _NextNew, Math.Min(oldStop - _NextOld, newStop - _NextNew));
			_NextOld = oldNext;
			_NextNew = newNext;
			return result;
		}
	}

	public struct UnchangedLines
	{
		readonly int _Old, _New, _Count;

		public UnchangedLines(int oldLine, int newLine, int count)
		{
			_Old = oldLine;
			_New = newLine;
			_Count = count;
		}

		public void Emit(Callback callback)
		{
			for (int i = 0; i < _Count; i++)
				callback(_Old + i, _New + i);
		}
	}
}
