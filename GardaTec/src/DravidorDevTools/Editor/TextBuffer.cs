using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// The text of a document as the editor holds it: its lines with their line endings, the edits
/// applied to it with their authors, the undo history and the change events. The files also name
/// it DocumentModel and DocumentEditor.
/// </summary>
public class TextBuffer : TextDocument
{
	readonly ChangeNotifier _Notifier;
	readonly List<EventHandler<TextDocumentEventArgs>> _DocumentHandlers = new List<EventHandler<TextDocumentEventArgs>>();
	readonly List<UndoRecord> _Undo = new List<UndoRecord>();
	EditScope _Scope;

	public TextBuffer(string text) : base(null)
	{
		_Notifier = new ChangeNotifier(this);
		if (!string.IsNullOrEmpty(text))
			base.ApplyEdits(null, new[] { TextEdit.ReplaceAll(text, ReplaceMode.ReplaceAll) });
	}

	/// <summary>Set while the document may not be edited by the user; edits made by code still apply.</summary>
	public bool IsReadOnly { get; private set; }

	public int GetLineCount() => base.LineCount;
	public new int LineCount() => base.LineCount;

	/// <summary>A line past the end gives an invalid line with no text.</summary>
	public new LineInfo2 GetLine(int line)
	{
		if (line < 0 || line >= base.LineCount)
			return new LineInfo2(line, null, null, -1);
		int offset = 0;
		for (int i = 0; i < line; i++)
			offset += Lines[i].Text.Length + LineEnding.Length;
		return new LineInfo2(line, Lines[line].Text, line == base.LineCount - 1 ? "" : LineEnding, offset);
	}

	public LineInfo2 GetLineAt(int line) => GetLine(line);

	public string GetCurrentText() => GetText();

	/// <summary>The lines of the text, with their line endings when <paramref name="includeLineEndings"/> is set.</summary>
	public string[] GetContents(bool includeLineEndings)
	{
		var result = new string[base.LineCount];
		for (int i = 0; i < result.Length; i++)
			result[i] = includeLineEndings && i < result.Length - 1 ? Lines[i].Text + LineEnding : Lines[i].Text;
		return result;
	}

	public string[] GetLines(bool includeLineEndings) => GetContents(includeLineEndings);

	public TextBuffer GetDocument() => this;
	public TextBuffer GetModel() => this;

	public void SetReadOnlyMode(bool readOnly) => IsReadOnly = readOnly;

	/// <summary>The text in the range; an invalid range is the whole text.</summary>
	public string GetText(SourceRange range)
	{
		if (!range.IsValid)
			return GetText();
		range = range.OrderAscending();
		var start = Clamp(range.InclusiveStart);
		var end = Clamp(range.ExclusiveEnd);
		if (start.Line == end.Line)
			return Lines[start.Line].Text.Substring(start.CharOffset, end.CharOffset - start.CharOffset);
		var sb = new StringBuilder();
		sb.Append(Lines[start.Line].Text.Substring(start.CharOffset)).Append(LineEnding);
		for (int i = start.Line + 1; i < end.Line; i++)
			sb.Append(Lines[i].Text).Append(LineEnding);
		sb.Append(Lines[end.Line].Text.Substring(0, end.CharOffset));
		return sb.ToString();
	}

	public int GetOffset(SourceCoordinates position)
	{
		position = Clamp(position);
		return GetLine(position.Line).StartOffset + position.CharOffset;
	}

	public SourceCoordinates GetCoordinates(int offset)
	{
		int line = 0;
		while (line < base.LineCount - 1)
		{
			int length = Lines[line].Text.Length + LineEnding.Length;
			if (offset < length)
				break;
			offset -= length;
			line++;
		}
		return new SourceCoordinates(line, Math.Max(0, Math.Min(offset, Lines[line].Text.Length)));
	}

	/// <summary>
	/// Applies the edits as one step: their ranges are all given in the text as it was before
	/// them, and must not overlap. They are applied from the last in the text to the first, so
	/// each range still holds when its turn comes, and each raises its change events. Returns
	/// where the new text of the last edit in the text ends.
	/// </summary>
	public SourceCoordinates ApplyEditBatch(ChangeSource author, TextEdit[] edits)
	{
		if (edits == null || edits.Length == 0)
			return SourceCoordinates.Invalid;

		var ordered = edits.Select(e => (edit: e, start: GetOffset(StartOf(e.Range)), end: GetOffset(EndOf(e.Range)))).OrderByDescending(e => e.start).ToArray();
		bool undoable = edits.All(e => e.Mode != ReplaceMode.NotUndoable);
		var record = new UndoRecord { Author = author };
		var scope = _Scope ?? new EditScope(this, author, false);
		foreach (var e in ordered)
		{
			var change = ApplyOne(e.edit);
			record.Inverse.Add(new TextEdit(new SourceRange(change.OldRange.Bounds.InclusiveStart, change.NewEnd), change.OldText, ReplaceMode.Normal));
			RaiseChange(new TextChangeEventArgs(change, author, scope));
		}
		if (undoable)
			_Undo.Add(record);

		// The last edit in the text moved by what the edits before it added or removed.
		var last = ordered[0];
		int delta = ordered.Skip(1).Sum(e => e.edit.NewText.Length - (e.end - e.start));
		return GetCoordinates(last.start + delta + last.edit.NewText.Length);
	}

	public SourceCoordinates ApplyEditBatch(ChangeSource author, TextEdit edit) => ApplyEditBatch(author, new[] { edit });

	public new void ApplyEdits(object author, IEnumerable<TextEdit> edits) => ApplyEditBatch(author as ChangeSource, edits?.ToArray());
	public void ApplyTextChanges(ChangeSource author, TextEdit[] edits) => ApplyEditBatch(author, edits);
	public void ApplyChangesInExecutionContext(ChangeSource author, TextEdit[] edits) => ApplyEditBatch(author, edits);
	public void ApplyTransformations(ChangeSource author, TextEdit[] edits) => ApplyEditBatch(author, edits);

	public void ReplaceAll(string text) => ApplyEditBatch(null, TextEdit.ReplaceAll(text, ReplaceMode.ReplaceAll));

	static SourceCoordinates StartOf(SourceRange range) => range.IsValid ? range.OrderAscending().InclusiveStart : new SourceCoordinates(0, 0);
	static SourceCoordinates EndOf(SourceRange range) => range.IsValid ? range.OrderAscending().ExclusiveEnd : new SourceCoordinates(int.MaxValue, int.MaxValue);

	TextChange ApplyOne(TextEdit edit)
	{
		var start = Clamp(StartOf(edit.Range));
		var end = Clamp(EndOf(edit.Range));
		string oldText = GetText(new SourceRange(start, end));
		string suffix = Lines[end.Line].Text.Substring(end.CharOffset);
		int linesAfter = base.LineCount - end.Line;
		base.ApplyEdits(null, new[] { new TextEdit(new SourceRange(start, end), edit.NewText, edit.Mode) });
		int newEndLine = base.LineCount - linesAfter;
		var newEnd = new SourceCoordinates(newEndLine, Lines[newEndLine].Text.Length - suffix.Length);
		return new TextChange(edit, new CoordinateChange(new SourceRange(start, end), newEnd), oldText);
	}

	void RaiseChange(TextChangeEventArgs args)
	{
		_Notifier.Raise(args);
		RaiseDocumentEvent(args);
	}

	/// <summary>Tells the document event handlers of an event: an edit, caret activity, a backend notification.</summary>
	public void RaiseDocumentEvent(TextDocumentEventArgs args)
	{
		foreach (var handler in _DocumentHandlers.ToArray())
			handler(this, args);
	}

	public void AddDocumentEventHandler(EventHandler<TextDocumentEventArgs> handler) => _DocumentHandlers.Add(handler);
	public void AddTextDocumentHandler(EventHandler<TextDocumentEventArgs> handler) => _DocumentHandlers.Add(handler);
	public void RemoveTextDocumentHandler(EventHandler<TextDocumentEventArgs> handler) => _DocumentHandlers.Remove(handler);
	public void AddChangeHandler(EventHandler<TextDocumentEventArgs> handler) => _DocumentHandlers.Add(handler);
	public void RemoveChangeHandler(EventHandler<TextDocumentEventArgs> handler) => _DocumentHandlers.Remove(handler);

	public void AddChangeHandler(TypedEventHandler<TextBuffer, TextChangeEventArgs> handler, ChangeHandlerPriority priority) => _Notifier.Subscribe(handler, priority);

	public void Subscribe<TArgs>(TypedEventHandler<TextBuffer, TArgs> handler, Enum priority) where TArgs : class => _Notifier.Subscribe(handler, priority);

	/// <summary>The subscriptions to the edits of this text.</summary>
	public ChangeNotifier GetChangeEvents() => _Notifier;
	public ChangeNotifier GetChangeNotifier() => _Notifier;

	/// <summary>
	/// Groups the edits made until the returned scope is disposed under one owner, which the
	/// change events name as their initiator.
	/// </summary>
	/// <summary>True while a group of edits (a transaction) is open on the text.</summary>
	public bool HasOngoingEditChain() => _Scope != null;

	public IDisposable BeginTransaction(object owner, object description, bool isUndoBoundary) => new EditScope(this, owner, true);
	public IDisposable ApplyChanges(object owner, object description, bool isUndoBoundary) => BeginTransaction(owner, description, isUndoBoundary);
	public IDisposable BeginEdit(object owner = null) => BeginTransaction(owner, null, false);

	/// <summary>A reference to the text as it is now, that undoes the later edits when reverted to.</summary>
	public IUndoStateReference CreateUndoStateReference() => new UndoState(this, _Undo.Count);

	void RevertTo(int depth)
	{
		using (new EditScope(this, this, true))
		{
			while (_Undo.Count > depth)
			{
				var record = _Undo[_Undo.Count - 1];
				_Undo.RemoveAt(_Undo.Count - 1);
				// The edits of a step are undone in the reverse order of their application.
				for (int i = record.Inverse.Count - 1; i >= 0; i--)
					RaiseChange(new TextChangeEventArgs(ApplyOne(record.Inverse[i]), record.Author, _Scope));
			}
		}
	}

	class UndoRecord
	{
		public ChangeSource Author;
		public readonly List<TextEdit> Inverse = new List<TextEdit>();
	}

	class UndoState : IUndoStateReference
	{
		readonly TextBuffer _Buffer;
		readonly int _Depth;

		public UndoState(TextBuffer buffer, int depth)
		{
			_Buffer = buffer;
			_Depth = depth;
		}

		public void RevertToState() => _Buffer.RevertTo(_Depth);

		public bool HasEditsSince => _Buffer._Undo.Count != _Depth;
	}

	/// <summary>The owner that the edits made while it lasts are made by.</summary>
	public class EditScope : IDisposable
	{
		readonly TextBuffer _Buffer;
		readonly EditScope _Outer;
		readonly bool _Attached;

		internal EditScope(TextBuffer buffer, object owner, bool attach)
		{
			_Buffer = buffer;
			Owner = owner;
			if (attach)
			{
				_Outer = buffer._Scope;
				buffer._Scope = this;
				_Attached = true;
			}
		}

		public object Owner { get; }

		public void Dispose()
		{
			if (_Attached && _Buffer._Scope == this)
				_Buffer._Scope = _Outer;
		}
	}

	/// <summary>
	/// The handlers of the edits of a text, called in the ascending order of their priority value
	/// (a later priority has a greater value), and in the order they subscribed within one value.
	/// </summary>
	public class ChangeNotifier
	{
		readonly TextBuffer _Buffer;
		readonly List<(Delegate handler, long priority, Action<TextBuffer, TextChangeEventArgs> call)> _Handlers = new List<(Delegate, long, Action<TextBuffer, TextChangeEventArgs>)>();

		internal ChangeNotifier(TextBuffer buffer) => _Buffer = buffer;

		/// <summary>A handler typed for another kind of event arguments gets null for them.</summary>
		public void Subscribe<TArgs>(TypedEventHandler<TextBuffer, TArgs> handler, Enum priority) where TArgs : class
		{
			long value = priority == null ? 0 : Convert.ToInt64(priority);
			int index = _Handlers.FindLastIndex(h => h.priority <= value) + 1;
			_Handlers.Insert(index, (handler, value, (sender, args) => handler(sender, args as TArgs)));
		}

		public void Unsubscribe<TArgs>(TypedEventHandler<TextBuffer, TArgs> handler) where TArgs : class
		{
			int index = _Handlers.FindIndex(h => Equals(h.handler, handler));
			if (index >= 0)
				_Handlers.RemoveAt(index);
		}

		public void SubscribeTextChanged(TypedEventHandler<TextBuffer, TextChangeEventArgs> handler, DelayPriority priority) => Subscribe(handler, priority);
		public void UnsubscribeTextChanged(TypedEventHandler<TextBuffer, TextChangeEventArgs> handler) => Unsubscribe(handler);

		internal void Raise(TextChangeEventArgs args)
		{
			foreach (var h in _Handlers.ToArray())
				h.call(_Buffer, args);
		}
	}
}

/// <summary>One line of a text: its number, its text without and with its line ending, and where it starts in the text.</summary>
public readonly struct LineInfo2
{
	public readonly int Line;
	public readonly string Text;
	public readonly string LineEnding;
	public readonly int StartOffset;

	public LineInfo2(int line, string text, string lineEnding, int startOffset)
	{
		Line = line;
		Text = text;
		LineEnding = lineEnding;
		StartOffset = startOffset;
	}

	public bool IsValid() => Text != null;

	/// <summary>The text with its line ending.</summary>
	public string Content => Text == null ? null : Text + LineEnding;

	/// <summary>True when the line ends in "\r\n".</summary>
	public bool EndsWithCrLf => LineEnding == "\r\n";

	public int GetLength() => Text?.Length ?? 0;

	/// <summary>The offset of the end of the line's text, before its line ending.</summary>
	public int GetEndOffset() => GetLength();

	public int GetIdentifier() => Line;
}

/// <summary>How an edit moved the coordinates of a text: what range it replaced and where its new text ends.</summary>
public class CoordinateChange
{
	public CoordinateChange(SourceRange bounds, SourceCoordinates newEnd)
	{
		Bounds = bounds;
		NewEnd = newEnd;
	}

	/// <summary>The replaced range, in the coordinates from before the edit.</summary>
	public SourceRange Bounds { get; }
	public SourceCoordinates NewEnd { get; }

	/// <summary>The end of the new text.</summary>
	public SourceCoordinates GetEnd() => NewEnd;

	/// <summary>The range of the new text: from the start of the replaced range to the end of the new text.</summary>
	public SourceRange GetRange() => new SourceRange(Bounds.InclusiveStart, NewEnd);

	/// <summary>
	/// Where a position from before the edit stands after it: before the edit it stays, inside the
	/// replaced range it moves to the end of the new text, after it it moves with the text.
	/// </summary>
	public SourceCoordinates Map(SourceCoordinates position)
	{
		if (!position.Valid || position < Bounds.ExclusiveEnd && position <= Bounds.InclusiveStart)
			return position;
		if (position < Bounds.ExclusiveEnd)
			return NewEnd;
		if (position.Line == Bounds.ExclusiveEnd.Line)
			return new SourceCoordinates(NewEnd.Line, NewEnd.CharOffset + position.CharOffset - Bounds.ExclusiveEnd.CharOffset);
		return new SourceCoordinates(position.Line + NewEnd.Line - Bounds.ExclusiveEnd.Line, position.CharOffset);
	}
}

/// <summary>An edit as it was applied to a text: the edit, the coordinates it moved and the text it replaced.</summary>
public class TextChange
{
	public TextChange(TextEdit edit, CoordinateChange coordinates, string oldText)
	{
		Edit = edit;
		OldRange = coordinates;
		OldText = oldText;
	}

	public TextEdit Edit { get; }
	public CoordinateChange OldRange { get; }
	public string OldText { get; }
	public SourceCoordinates NewEnd => OldRange.NewEnd;

	public SourceCoordinates GetNewEnd() => NewEnd;
	public SourceCoordinates GetEndPosition() => NewEnd;
	public CoordinateChange ToCoordinateChange() => OldRange;
	public TextChangeInfo ToChangeInfo() => new TextChangeInfo(OldRange.Bounds, Edit.NewText, NewEnd);
}

/// <summary>A change of a text as its adapters report it: the old range, the text put there and where it ends.</summary>
public readonly struct TextChangeInfo
{
	public readonly SourceRange OldRange;
	public readonly string NewText;
	public readonly SourceCoordinates NewEnd;

	public TextChangeInfo(SourceRange oldRange, string newText, SourceCoordinates newEnd)
	{
		OldRange = oldRange;
		NewText = newText;
		NewEnd = newEnd;
	}
}

/// <summary>An event of a document: an edit, caret activity or a notification for the language backend.</summary>
public class TextDocumentEventArgs : EventArgs
{
	public TextDocumentEventArgs(TextBuffer.EditScope initiator) => Initiator = initiator;

	/// <summary>The scope the event happened in; its Owner is who made it.</summary>
	public TextBuffer.EditScope Initiator { get; }
}

/// <summary>Marks the document events that the undo history records.</summary>
public interface IUndoableEvent
{
}

/// <summary>An edit of a text; each is an undoable event. The files also name it DocumentChangeEventArgs, TextEditEventArgs, ModelChangedEventArgs and TextModelChangedEventArgs.</summary>
public class TextChangeEventArgs : TextDocumentEventArgs, ITextChange, IUndoableEvent
{
	public TextChangeEventArgs(TextChange change, ChangeSource author, TextBuffer.EditScope initiator) : base(initiator)
	{
		Change = change;
		Source = author;
	}

	public TextChange Change { get; }
	public TextChange Edit => Change;

	/// <summary>Who made the edit.</summary>
	public ChangeSource Source { get; }
	public object Origin => Source;

	/// <summary>The text typed at the caret, when the edit was typing (the author is a TypingOrigin); null for other edits.</summary>
	public TypedTextChange Operation => Source is TypingOrigin typing ? new TypedTextChange(typing.GetTypedChar()?.ToString() ?? Change.Edit.NewText) : null;

	/// <summary>Where the edit took place: the replaced range (old coordinates) and the end of the new text.</summary>
	public CoordinateChange Extent => Change.OldRange;
}

/// <summary>The edit an event tells of, and who made it.</summary>
public interface ITextChange
{
	TextChange Change { get; }
	object Origin { get; }
}

/// <summary>The caret moved or the user typed: the typing timer of the document restarts.</summary>
public class CaretActivityEventArgs : TextDocumentEventArgs
{
	public CaretActivityEventArgs(TextBuffer.EditScope initiator) : base(initiator)
	{
	}
}

/// <summary>A notification that the editor passes on to the language backend of the document.</summary>
public class BackendNotificationEventArgs : TextDocumentEventArgs
{
	public BackendNotificationEventArgs(object notification) : base(null) => Notification = notification;

	public object Notification { get; }
}

/// <summary>The author of an edit made by typing: the character typed, if one was.</summary>
public class TypingOrigin : ChangeSource
{
	readonly char? _Typed;

	public TypingOrigin(char? typed) => _Typed = typed;

	public char? GetTypedChar() => _Typed;
}

/// <summary>Who restores a state of a document, and whether it is the state last saved.</summary>
public interface IRestorable
{
	bool IsRestoringSavedState { get; }
}

/// <summary>Reads text out of a document's text.</summary>
public static class TextExtractor
{
	public static string GetText(TextBuffer text, SourceRange range) => text?.GetText(range);

	/// <summary>
	/// The range of the word at the caret of an editor: the extent the document's backend gives,
	/// or else the run of identifier characters around the caret (empty when there is none).
	/// </summary>
	public static SourceRange GetWordRange(EditorDocument5 editor, WordExtentsOptions options, bool includeTrailing, object context)
	{
		var caret = editor.GetCaretService().GetCaret();
		var range = editor.Backend?.GetWordExtents(caret, options) ?? SourceRange.Invalid;
		if (range.IsValid)
			return range;
		var unit = editor.GetTextUnitBoundaries(caret, TextLocationFlags.None);
		return unit.GetLength() > 0 && CharClassifier.IsIdentifierChar(editor.GetModel().GetLine(caret.Line).Text[unit.StartOffset]) ? unit.ToRange() : SourceRange.MakeEmpty(caret);
	}
}

/// <summary>Converts between offsets in a text and line and column coordinates.</summary>
public class PositionMapper
{
	readonly TextBuffer _Text;

	public PositionMapper(TextBuffer text) => _Text = text;

	public SourceCoordinates GetCoordinates(int offset) => _Text.GetCoordinates(offset);
	public int GetOffset(SourceCoordinates coordinates) => _Text.GetOffset(coordinates);
}
