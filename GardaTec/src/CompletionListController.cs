using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Coordinates;

/// <summary>One suggestion of a completion list: the text shown and the text inserted.</summary>
public class CompletionItem
{
	readonly string _InsertionText;

	public CompletionItem(string displayText, string insertionText = null, string description = null)
	{
		DisplayText = displayText;
		_InsertionText = insertionText;
		Description = description;
	}

	public string DisplayText { get; }
	public string Description { get; }

	public string GetInsertionText() => _InsertionText ?? DisplayText;

	public override string ToString() => DisplayText;
}

/// <summary>The suggestions a backend offers for one completion request.</summary>
public class CompletionItemList
{
	readonly CompletionItem[] _Items;

	public CompletionItemList(IEnumerable<CompletionItem> items) => _Items = items?.ToArray() ?? Array.Empty<CompletionItem>();

	public CompletionItem[] GetItems() => _Items;
}

/// <summary>Decides whether a character typed while the list is open commits the selected suggestion.</summary>
public interface ICompletionCommitter
{
	/// <summary>True to commit, false not to, null to leave it to the default (any non-identifier character commits).</summary>
	bool? ShouldCommit(string text, int reason, char commitChar);
}

/// <summary>A committer that inserts the suggestion itself.</summary>
public interface ICustomCommitter : ICompletionCommitter
{
	/// <summary>True when it inserted the text; it may instead set the text to insert (ResultText).</summary>
	bool TryCommit(CompletionCommitContext context);
}

/// <summary>Where a completion reports what went wrong while committing.</summary>
public interface ICompletionErrorSink
{
	void Report(Exception exception, string context, ErrorCategory category);
}

/// <summary>A replacement of a token that the backend asks for before the list opens (such as "." becoming "->").</summary>
public struct TokenReplacement
{
	public SourceRange Range;
	/// <summary>The text the backend expects in Range; the replacement is made only while it is still there.</summary>
	public string OriginalText;
	public string NewText;

	public bool IsPending() => Range.IsValid && NewText != null;

	public TextEdit CreateEdit(SourceCoordinates caret) => new TextEdit(Range, NewText);

	/// <summary>Moves a position after the replaced token on its line by how much the token's length changes.</summary>
	public void AdjustPosition(ref SourceCoordinates position)
	{
		if (position.Line == Range.ExclusiveEnd.Line && position >= Range.ExclusiveEnd)
			position = position.WithCharOffset(position.CharOffset + (NewText?.Length ?? 0) - (OriginalText?.Length ?? 0));
	}
}

/// <summary>What a completion list is made from: the suggestions, where the completed word starts, and how to commit one.</summary>
public struct CompletionData
{
	public CompletionItemList Items;
	public SourceCoordinates StartPosition;
	public TokenReplacement Replacement;
	public ICompletionCommitter Committer;
	public ICompletionErrorSink Errors;
}

/// <summary>
/// The suggestions of a completion list filtered by the word typed so far: the ones that start
/// with it first, then the ones that contain it, each in their order; case is ignored.
/// </summary>
public class CompletionFilterModel
{
	readonly CompletionData _Data;
	string _FilterText = "";

	public CompletionFilterModel(CompletionData data)
	{
		_Data = data;
		Settings = new FilterSettings();
	}

	public FilterSettings Settings { get; set; }

	public CompletionItem[] Items => _Data.Items?.GetItems() ?? Array.Empty<CompletionItem>();

	public string FilterText
	{
		get => _FilterText;
		set => _FilterText = value ?? "";
	}

	/// <summary>The indexes in Items of the suggestions the filter shows, in the order shown.</summary>
	public int[] GetMatchingIndexes()
	{
		var items = Items;
		if (_FilterText.Length == 0)
			return Enumerable.Range(0, items.Length).ToArray();
		var starting = new List<int>();
		var containing = new List<int>();
		for (int i = 0; i < items.Length; i++)
		{
			string text = items[i].DisplayText ?? "";
			if (text.StartsWith(_FilterText, StringComparison.OrdinalIgnoreCase))
				starting.Add(i);
			else if (Settings.FilterByName && text.IndexOf(_FilterText, StringComparison.OrdinalIgnoreCase) >= 0)
				containing.Add(i);
		}
		return starting.Concat(containing).ToArray();
	}

	/// <summary>The choices of the user about what the list shows.</summary>
	public class FilterSettings
	{
		public bool FilterByName = true;
		public bool FilterInaccessible;
		public bool ShowNonInheritedFirst;
		public bool ShowCompatibleFirst;
	}
}

/// <summary>A completion request while its list is open: where it completes, and how a suggestion is committed.</summary>
public interface ICompletionSession
{
	SourceCoordinates Position { get; }
	WordAtCaret GetCurrentSelection();
	bool TryCommitSuggestion(string text, int index, bool isExplicit, char commitChar);
	InterceptResult HandleCommitKey(string text, char key, int index, bool isPartial, out bool handled);
}

/// <summary>What a custom committer is given: the list, the editor and the suggestion being committed.</summary>
public abstract class CompletionCommitContext
{
	protected CompletionCommitContext(CompletionFilterModel filter, ICaretPosition caret, SourceCoordinates position, string text, int index, bool isExplicit, char commitChar)
	{
		Filter = filter;
		Caret = caret;
		Position = position;
		Text = text;
		Index = index;
		IsExplicit = isExplicit;
		CommitChar = commitChar;
	}

	public CompletionFilterModel Filter { get; }
	public ICaretPosition Caret { get; }
	public SourceCoordinates Position { get; }
	public string Text { get; }
	public int Index { get; }
	public bool IsExplicit { get; }
	public char CommitChar { get; }

	/// <summary>The text to insert in place of the word, when the committer leaves the insertion to the list.</summary>
	public string ResultText { get; set; }

	public abstract void OnTextInserted(object sender, SourceRange range, bool isFinal);

	/// <summary>Types a character into the editor, as if the user typed it.</summary>
	public abstract void SendChar(char ch);
}

/// <summary>The completion list as its document sees it.</summary>
public interface ICompletionList : IDisposable
{
	void SetAggressiveMode(bool aggressive);
	bool IsAggressiveMode();
	CompletionFilterModel.FilterSettings Filters { get; set; }
	void AddClosedHandler(EventHandler handler);
}

/// <summary>
/// The model of an open completion list: its filter, the session that commits a suggestion, and
/// the choices the user made in it (aggressive mode, filters), which its document keeps when it
/// closes.
/// </summary>
public class CompletionListController : ICompletionList
{
	readonly CompletionFilterModel _Filter;
	readonly ICompletionSession _Session;
	bool _Aggressive;
	bool _Closed;
	event EventHandler _ClosedHandlers;

	public CompletionListController(CompletionFilterModel filter, ICompletionSession session)
	{
		_Filter = filter;
		_Session = session;
	}

	public CompletionFilterModel Filter => _Filter;
	public ICompletionSession Session => _Session;

	public bool IsClosed() => _Closed;

	void ICompletionList.SetAggressiveMode(bool aggressive) => _Aggressive = aggressive;
	bool ICompletionList.IsAggressiveMode() => _Aggressive;

	CompletionFilterModel.FilterSettings ICompletionList.Filters
	{
		get => _Filter.Settings;
		set => _Filter.Settings = value ?? new CompletionFilterModel.FilterSettings();
	}

	void ICompletionList.AddClosedHandler(EventHandler handler) => _ClosedHandlers += handler;

	/// <summary>
	/// An explicit request whose typed word leaves exactly one suggestion commits it at once, and
	/// the list is not shown.
	/// </summary>
	public bool TryCompleteWithoutList(ICaretPosition caret, SourceCoordinates position, bool isExplicit, Func<string, int, SourceRange, bool> commit)
	{
		if (!isExplicit)
			return false;
		var word = _Session.GetCurrentSelection();
		_Filter.FilterText = word.Word;
		var matches = _Filter.GetMatchingIndexes();
		if (matches.Length != 1)
			return false;
		return commit(_Filter.Items[matches[0]].GetInsertionText(), matches[0], word.Range);
	}

	/// <summary>Closes the list; its document is told once.</summary>
	public void Dispose()
	{
		if (_Closed)
			return;
		_Closed = true;
		_ClosedHandlers?.Invoke(this, EventArgs.Empty);
	}
}

/// <summary>
/// Keeps the CoordinateMappers made for the requests of a document up to date: every change of
/// the text goes to each mapper that is still alive.
/// </summary>
public class CoordinateTracker
{
	readonly List<CoordinateMapper> _Mappers = new List<CoordinateMapper>();

	public CoordinateMapper CreateMapper()
	{
		var mapper = new CoordinateMapper(m =>
		{
			lock (_Mappers)
				_Mappers.Remove(m);
		});
		lock (_Mappers)
			_Mappers.Add(mapper);
		return mapper;
	}

	public void ApplyChange(CoordinateChange change)
	{
		CoordinateMapper[] mappers;
		lock (_Mappers)
			mappers = _Mappers.ToArray();
		foreach (var mapper in mappers)
			mapper.AddChange(change);
	}
}
