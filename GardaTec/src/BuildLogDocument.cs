using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevTools.Building;
using DravidorDevTools.Commands;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Parsing.BuildLog;

/// <summary>Text matches in a document.</summary>
public static class SearchIndex
{
	/// <summary>A match: Length characters from Position in a line.</summary>
	public struct SearchMatch : IEquatable<SearchMatch>
	{
		public readonly int Position;
		public readonly int Length;
		public readonly int Line;

		public SearchMatch(int position, int length, int line)
		{
			Position = position;
			Length = length;
			Line = line;
		}

		public bool Equals(SearchMatch other) => Position == other.Position && Length == other.Length && Line == other.Line;
		public override bool Equals(object obj) => obj is SearchMatch other && Equals(other);
		public override int GetHashCode() => (Position * 397) ^ Length ^ (Line << 16);
	}
}

/// <summary>What a build log knows about one of its lines.</summary>
public struct LogLineInfo
{
	/// <summary>The line as written, with its severity and location.</summary>
	public BuildMessage Message;
	/// <summary>The parsed message the line belongs to, if any.</summary>
	public BuildMessageRecord BuildMessage;
	/// <summary>The number of that message in the log (0 for the first one).</summary>
	public int MessageIndex;
	/// <summary>The command line the line reports running, if any.</summary>
	public CommandLineAction CommandLine;
}

/// <summary>The lines of a document that contain a search string.</summary>
public interface ITextSearcher
{
	string SearchString { get; }
	void SubscribeToSearches(EventHandler handler);
	void UnsubscribeFromSearches(EventHandler handler);
	bool TryGetLineHighlights(int line, out SearchIndex.SearchMatch[] highlights);

	/// <summary>The lines with matches of the current search, as marks for the scroll bar.</summary>
	IHighlightDocument<ScrollBarTagType> TryGetResultSource();
}

/// <summary>Something shown while a document is visible, told when the document changes.</summary>
public interface IDocumentVisibilityListener
{
	void Invalidate();
}

/// <summary>
/// A build log as a read-only text document: one line per log line, with the message each line
/// belongs to. It can be searched, filtered to one message's lines and stepped through message by
/// message, and colours its lines by severity while colorization is on.
/// </summary>
public class BuildLogDocument : EditorDocument5, ITextSearcher
{
	readonly TextBuffer _Text;
	readonly List<LogLineInfo> _Lines = new List<LogLineInfo>();
	readonly List<BuildMessageRecord> _Messages = new List<BuildMessageRecord>();
	IDocumentVisibilityListener _Receiver;
	bool _Colorize = true;
	BuildMessageRecord _ActiveMessage;
	string _SearchString;
	event EventHandler _SearchPerformed;
	int _Generation;

	/// <summary>Marks of lines of a build log for its scroll bar, recomputed when the log or the search changes.</summary>
	sealed class LineMarks : IHighlightDocument<ScrollBarTagType>
	{
		readonly BuildLogDocument _Owner;
		readonly Func<int, bool> _IsMarked;

		public LineMarks(BuildLogDocument owner, Func<int, bool> isMarked)
		{
			_Owner = owner;
			_IsMarked = isMarked;
		}

		public int Generation => _Owner._Generation;

		public IEnumerable<HighlightBlock<ScrollBarTagType>> GetHighlightBlocks()
		{
			int count = _Owner._Lines.Count;
			for (int i = 0; i < count; i++)
			{
				if (!_IsMarked(i))
					continue;
				// Consecutive marked lines make one block.
				int start = i;
				while (i + 1 < count && _IsMarked(i + 1))
					i++;
				yield return new HighlightBlock<ScrollBarTagType>(ScrollBarTagType.Marker, start, i - start + 1);
			}
		}
	}

	/// <summary>The lines that belong to build messages (errors, warnings, notes), as marks for the left scroll bar.</summary>
	public IHighlightDocument<ScrollBarTagType> GetLeftScrollBarTags() => new LineMarks(this, i => _Lines[i].BuildMessage != null);

	IHighlightDocument<ScrollBarTagType> ITextSearcher.TryGetResultSource()
		=> string.IsNullOrEmpty(_SearchString) ? null : new LineMarks(this, i => (_Lines[i].Message.Text ?? "").IndexOf(_SearchString ?? "", StringComparison.OrdinalIgnoreCase) >= 0);

	public BuildLogDocument(object owner)
		: this(owner, new TextBuffer(null))
	{
	}

	BuildLogDocument(object owner, TextBuffer text)
		: base(owner, text, true, null, null)
	{
		_Text = text;
	}

	public BuildLogDocument Content => this;

	public int LineCount => _Lines.Count;

	/// <summary>Adds lines at the end of the log.</summary>
	protected void AppendLines(IEnumerable<LogLineInfo> lines)
	{
		var added = lines.ToArray();
		if (added.Length == 0)
			return;
		foreach (var line in added)
		{
			if (line.BuildMessage != null && !_Messages.Contains(line.BuildMessage))
				_Messages.Add(line.BuildMessage);
		}
		string text = string.Join("\n", added.Select(l => l.Message.Text ?? ""));
		if (_Lines.Count == 0)
			_Text.ReplaceAll(text);
		else
		{
			int last = _Text.GetLineCount() - 1;
			_Text.ApplyEditBatch(null, new TextEdit(SourceRange.MakeEmpty(new SourceCoordinates(last, _Text.GetLine(last).Text.Length)), "\n" + text, ReplaceMode.NotUndoable));
		}
		_Lines.AddRange(added);
		_Generation++;
		_Receiver?.Invalidate();
	}

	/// <summary>Marks the lines of a message once it is known which message they belong to.</summary>
	protected void AssignMessage(int firstLine, int lineCount, BuildMessageRecord message)
	{
		if (!_Messages.Contains(message))
			_Messages.Add(message);
		int index = _Messages.IndexOf(message);
		for (int i = firstLine; i < firstLine + lineCount && i < _Lines.Count; i++)
		{
			var info = _Lines[i];
			info.BuildMessage = message;
			info.MessageIndex = index;
			_Lines[i] = info;
		}
		_Generation++;
		_Receiver?.Invalidate();
	}

	public LogLineInfo? TryGetLogLine(int line) => line >= 0 && line < _Lines.Count ? _Lines[line] : null;

	public void SetNotificationReceiver(IDocumentVisibilityListener receiver) => _Receiver = receiver;

	public bool IsColorizationEnabled() => _Colorize;

	public void SetColorizationMode(bool colorize)
	{
		_Colorize = colorize;
		_Receiver?.Invalidate();
	}

	public BuildMessageRecord GetActiveMessage() => _ActiveMessage;

	/// <summary>Highlights one message's lines, or none with null.</summary>
	public void ApplyMessageFilter(BuildMessageRecord message)
	{
		_ActiveMessage = message;
		_Receiver?.Invalidate();
	}

	/// <summary>Makes the message active and moves the caret to its first line.</summary>
	public void GoToMessage(BuildMessage3 message)
	{
		var record = (message as BuildMessage2)?.Record;
		int line = _Lines.FindIndex(l => l.BuildMessage != null && l.BuildMessage == record);
		if (line < 0)
			return;
		ApplyMessageFilter(record);
		MoveCaretTo(line);
	}

	void MoveCaretTo(int line)
	{
		GetView().SetCaret(new SourceCoordinates(line, 0));
	}

	int CaretLine => Math.Max(0, GetView().Position.Line);

	/// <summary>Moves to the next or previous message (or error only); false when there is none in that direction.</summary>
	public bool NavigateMessage(DravidorDevTools.Editor.Coordinates.NavigationDirection direction)
	{
		bool backward = direction == DravidorDevTools.Editor.Coordinates.NavigationDirection.PreviousError || direction == DravidorDevTools.Editor.Coordinates.NavigationDirection.PreviousMessage;
		bool errorsOnly = direction == DravidorDevTools.Editor.Coordinates.NavigationDirection.PreviousError || direction == DravidorDevTools.Editor.Coordinates.NavigationDirection.NextError;
		int line = CaretLine;
		var current = TryGetLogLine(line)?.BuildMessage;
		for (int i = backward ? line - 1 : line + 1; i >= 0 && i < _Lines.Count; i += backward ? -1 : 1)
		{
			var m = _Lines[i].BuildMessage;
			if (m == null || m == current || (errorsOnly && m.Type != ParsedBuildMessageType.Error))
				continue;
			// The message starts at its first line.
			while (i > 0 && _Lines[i - 1].BuildMessage == m)
				i--;
			ApplyMessageFilter(m);
			MoveCaretTo(i);
			return true;
		}
		return false;
	}

	/// <summary>Finds the next line holding the text after (or before) the caret; wraps around when asked.</summary>
	public bool PerformSearch(string text, bool backward, bool wrap)
	{
		_SearchString = text;
		_Generation++;
		_SearchPerformed?.Invoke(this, EventArgs.Empty);
		if (string.IsNullOrEmpty(text) || _Lines.Count == 0)
			return false;
		int start = CaretLine;
		for (int n = 1; n <= _Lines.Count; n++)
		{
			int i = backward ? start - n : start + n;
			if (!wrap && (i < 0 || i >= _Lines.Count))
				return false;
			i = ((i % _Lines.Count) + _Lines.Count) % _Lines.Count;
			if ((_Lines[i].Message.Text ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				MoveCaretTo(i);
				return true;
			}
		}
		return false;
	}

	public ITextSearcher TryGetSearcher() => this;

	string ITextSearcher.SearchString => _SearchString;

	void ITextSearcher.SubscribeToSearches(EventHandler handler) => _SearchPerformed += handler;

	void ITextSearcher.UnsubscribeFromSearches(EventHandler handler) => _SearchPerformed -= handler;

	bool ITextSearcher.TryGetLineHighlights(int line, out SearchIndex.SearchMatch[] highlights)
	{
		highlights = null;
		var text = TryGetLogLine(line)?.Message.Text;
		if (string.IsNullOrEmpty(_SearchString) || string.IsNullOrEmpty(text))
			return false;
		var result = new List<SearchIndex.SearchMatch>();
		for (int idx = text.IndexOf(_SearchString, StringComparison.OrdinalIgnoreCase); idx >= 0; idx = text.IndexOf(_SearchString, idx + _SearchString.Length, StringComparison.OrdinalIgnoreCase))
			result.Add(new SearchIndex.SearchMatch(idx, _SearchString.Length, line));
		highlights = result.ToArray();
		return highlights.Length > 0;
	}
}

/// <summary>
/// The log of a running build as it grows: every line the build log receives is added, and lines
/// are tied to their message once the message is complete.
/// </summary>
public class BuildProgressDocument : BuildLogDocument
{
	readonly AdvancedBuildLog _Log;
	readonly UiDispatcher _Dispatcher;
	int _Shown;

	public BuildProgressDocument(object owner, UiDispatcher dispatcher, AdvancedBuildLog log)
		: base(owner)
	{
		_Log = log;
		_Dispatcher = dispatcher;
		_Log.LinesAdded += (_, __) => Refresh();
		_Log.MessagesChanged += (_, __) => Refresh();
		Refresh();
	}

	void Refresh()
	{
		var lines = _Log.Lines;
		if (lines.Length > _Shown)
		{
			AppendLines(lines.Skip(_Shown).Select(l => new LogLineInfo { Message = l.Message, BuildMessage = l.MessageRecord }));
			_Shown = lines.Length;
		}
		for (int i = 0; i < _Shown; i++)
		{
			var record = lines[i].MessageRecord;
			if (record != null && TryGetLogLine(i)?.BuildMessage != record)
				AssignMessage(i, 1, record);
		}
	}
}
