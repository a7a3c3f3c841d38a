using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

/// <summary>A text search whose results the search results window shows.</summary>
public interface ISearchOperation
{
	string Title { get; }
	void Cancel();
}

/// <summary>A search of one document: the matches are known once it completes.</summary>
public interface ISingleFileSearch : ISearchOperation
{
	DocumentPath DocumentPath { get; }
	SearchMatch[] GetChanges();
	event EventHandler Completed;
}

/// <summary>A search of many files, whose matches grow while it runs.</summary>
public interface IMultiFileSearch : ISearchOperation
{
	/// <summary>False once every worker finished.</summary>
	bool HasMoreThreads { get; }
	/// <summary>The files found so far, in the order they were found.</summary>
	MatchRecord[] Matches { get; }
	StatusReport Status { get; }
	event EventHandler SearchCompleted;
}

/// <summary>The matches found in one file: its ranges, and the lines they are on when they were built.</summary>
public class MatchRecord
{
	public DocumentPath Path;
	public SourceRange[] Ranges;
	public SearchMatch[] Matches;
}

/// <summary>A file a search could not read, with why.</summary>
public class SearchError
{
	public Exception Exception;
	public DocumentPath Path;
}

/// <summary>
/// One match as the results show it: the line it is on (cut to a length limit around the match)
/// and where the match is in that line.
/// </summary>
public struct SearchMatch
{
	/// <summary>A run of the matched text in Quote: where it starts and how long it is.</summary>
	public struct Segment
	{
		public int Start;
		public int Length;
	}

	public int Line;
	/// <summary>Where the match starts in its line.</summary>
	public int Column;
	/// <summary>The text of the line, or the part of it around the match when it is too long.</summary>
	public string Quote;
	/// <summary>The matched runs in Quote; null when the match could not be found in the text.</summary>
	public Segment[] Segments;

	/// <summary>One match for each range, on the lines of <paramref name="text"/>; a limit of zero or less keeps whole lines.</summary>
	public static SearchMatch[] FromRanges(string text, SourceRange[] ranges, int lineLengthLimit)
	{
		if (ranges == null)
			return null;
		string[] lines = (text ?? "").Split('\n');
		return ranges.Select(r => Find(lines, r, lineLengthLimit)).ToArray();
	}

	/// <summary>
	/// The match of <paramref name="range"/> in <paramref name="lines"/>: the part of the range on
	/// its first line is the matched run. Segments is null when the range is not in the lines.
	/// </summary>
	public static SearchMatch Find(string[] lines, SourceRange range, int lineLengthLimit)
	{
		var start = range.InclusiveStart;
		var result = new SearchMatch { Line = start.Line, Column = start.CharOffset };
		if (lines == null || start.Line < 0 || start.Line >= lines.Length)
			return result;
		string line = lines[start.Line].TrimEnd('\r');
		if (start.CharOffset < 0 || start.CharOffset > line.Length)
			return result;
		int end = range.ExclusiveEnd.Line == start.Line ? Math.Min(Math.Max(range.ExclusiveEnd.CharOffset, start.CharOffset), line.Length) : line.Length;
		int from = 0, to = line.Length;
		if (lineLengthLimit > 0 && line.Length > lineLengthLimit)
		{
			// The part kept is centred on the match, as far as the limit allows.
			int room = Math.Max(0, lineLengthLimit - (end - start.CharOffset)) / 2;
			from = Math.Max(0, start.CharOffset - room);
			to = Math.Min(line.Length, Math.Max(end, from + lineLengthLimit));
		}
		result.Quote = line.Substring(from, to - from);
		result.Segments = new[] { new Segment { Start = start.CharOffset - from, Length = Math.Min(end, to) - start.CharOffset } };
		return result;
	}

	/// <summary>The quoted line with its matched runs in <paramref name="matchKind"/> and the rest as normal text.</summary>
	public ColoredTextBlockCollection ToColoredText(TextHighlightKind matchKind)
	{
		string quote = Quote ?? "";
		var blocks = new List<ColoredTextBlock>();
		int pos = 0;
		foreach (var segment in Segments ?? Array.Empty<Segment>())
		{
			if (segment.Start > pos)
				blocks.Add(new ColoredTextBlock(quote.Substring(pos, segment.Start - pos), (int)TextHighlightKind.Normal, 0));
			blocks.Add(new ColoredTextBlock(quote.Substring(segment.Start, segment.Length), (int)matchKind, 0));
			pos = segment.Start + segment.Length;
		}
		if (pos < quote.Length || blocks.Count == 0)
			blocks.Add(new ColoredTextBlock(quote.Substring(pos), (int)TextHighlightKind.Normal, 0));
		return new ColoredTextBlockCollection(typeof(TextHighlightKind), null, blocks.ToArray());
	}
}

/// <summary>
/// The queue between the threads that read or parse files and the ones that use them. Items put
/// with Enqueue before the consumers start are all kept; Add waits while the queue holds as many
/// items as its capacity. Take gives the default item once the queue is completed and empty, or
/// canceled, or when the wait times out.
/// </summary>
public class ParsedFileQueue<T>
{
	readonly Queue<T> _Items = new Queue<T>();
	readonly int _Capacity;
	bool _Completed, _Canceled;

	public ParsedFileQueue(int capacity) => _Capacity = Math.Max(1, capacity);

	public void Enqueue(T item)
	{
		lock (_Items)
		{
			_Items.Enqueue(item);
			Monitor.PulseAll(_Items);
		}
	}

	public void Add(T item)
	{
		lock (_Items)
		{
			while (_Items.Count >= _Capacity && !_Canceled)
				Monitor.Wait(_Items);
			if (_Canceled)
				return;
			_Items.Enqueue(item);
			Monitor.PulseAll(_Items);
		}
	}

	public T Take(int timeoutMilliseconds)
	{
		lock (_Items)
		{
			var deadline = timeoutMilliseconds == int.MaxValue || timeoutMilliseconds < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
			while (_Items.Count == 0 && !_Completed && !_Canceled)
			{
				var left = deadline - DateTime.UtcNow;
				if (left <= TimeSpan.Zero)
					return default(T);
				if (deadline == DateTime.MaxValue)
					Monitor.Wait(_Items);
				else
					Monitor.Wait(_Items, left);
			}
			if (_Canceled || _Items.Count == 0)
				return default(T);
			var item = _Items.Dequeue();
			Monitor.PulseAll(_Items);
			return item;
		}
	}

	/// <summary>No more items come: the consumers end once the queue is empty.</summary>
	public void CompleteAdding()
	{
		lock (_Items)
		{
			_Completed = true;
			Monitor.PulseAll(_Items);
		}
	}

	/// <summary>Drops what is queued and wakes every waiting thread; Take gives the default item from now on.</summary>
	public void Cancel()
	{
		lock (_Items)
		{
			_Canceled = true;
			_Items.Clear();
			Monitor.PulseAll(_Items);
		}
	}

}
