using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// The difference between two texts: the runs of lines that were removed or inserted
/// (RangeChange), and the lines that were changed in place (InsertedBlockChange, with the spans of
/// characters that changed in them). It gives the edits that turn the original text into the
/// modified one, and each change can be reviewed (accepted or rejected) and reverted on its own.
/// </summary>
public class ChangeSet
{
	readonly DiffChange[] _Changes;
	readonly Lines _Old, _New;

	ChangeSet(Lines oldLines, Lines newLines, DiffChange[] changes)
	{
		_Old = oldLines;
		_New = newLines;
		_Changes = changes;
		Original = new TextBuffer(oldLines.Text);
		Modified = new TextBuffer(newLines.Text);
	}

	public TextBuffer Original { get; }
	public TextBuffer Modified { get; }
	public DiffChange[] Changes => _Changes;
	public bool IsApplied { get; private set; }

	public void MarkApplied() => IsApplied = true;

	/// <summary>
	/// Compares the texts line by line; with DiffOptions.ByLine every changed line is a line
	/// change, otherwise a changed line that has one counterpart is compared word by word.
	/// </summary>
	public static ChangeSet Diff(string original, string modified, DiffOptions options)
	{
		var oldLines = new Lines(original ?? "");
		var newLines = new Lines(modified ?? "");
		var changes = new List<DiffChange>();
		foreach (var hunk in TokenDiff.Compare(oldLines.Full, newLines.Full, StringComparer.Ordinal))
		{
			// Lines are compared in place only where their line breaks are the same.
			if (options != DiffOptions.ByLine && hunk.OldLength == hunk.NewLength && Enumerable.Range(0, hunk.OldLength).All(i => oldLines.Terminator(hunk.OldStart + i) == newLines.Terminator(hunk.NewStart + i)))
			{
				for (int i = 0; i < hunk.OldLength; i++)
					changes.Add(new InsertedBlockChange(oldLines, newLines, hunk.OldStart + i, hunk.NewStart + i));
			}
			else
				changes.Add(new RangeChange(oldLines, newLines, hunk));
		}
		return new ChangeSet(oldLines, newLines, changes.ToArray());
	}

	/// <summary>
	/// The edits that turn the original text into the modified one, in the original text's
	/// coordinates.
	/// </summary>
	public TextEdit[] GetEdits()
	{
		var result = new List<TextEdit>();
		foreach (var change in _Changes)
		{
			if (change is RangeChange r)
				result.Add(LineRangeEdit(_Old, _New, r.Range.OldStart, r.Range.OldLength, r.Range.NewStart, r.Range.NewLength));
			else if (change is InsertedBlockChange b)
				foreach (var span in b.Edits)
					result.Add(new TextEdit(span.GetOldRange(), span.NewText, ReplaceMode.Normal));
		}
		return result.ToArray();
	}

	/// <summary>
	/// The changes to review: the line changes, and (with expandLines) the changed spans of the
	/// lines changed in place instead of the lines themselves.
	/// </summary>
	public IEnumerable<EditChange> EnumerateEditChanges(bool expandLines)
	{
		foreach (var change in _Changes)
		{
			if (expandLines && change is InsertedBlockChange b)
			{
				foreach (var span in b.Edits)
					yield return span;
			}
			else
				yield return change;
		}
	}

	/// <summary>
	/// Replaces lines [fromStart, fromStart + fromLength) of one text with lines
	/// [toStart, toStart + toLength) of the other, line breaks included, in the first text's
	/// coordinates.
	/// </summary>
	static TextEdit LineRangeEdit(Lines from, Lines to, int fromStart, int fromLength, int toStart, int toLength)
	{
		var range = new SourceRange(from.ToCoordinates(from.StartOffset(fromStart)), from.ToCoordinates(from.StartOffset(fromStart + fromLength)));
		return new TextEdit(range, to.GetLinesText(toStart, toLength), ReplaceMode.Normal);
	}

	/// <summary>
	/// The lines of a text, with and without their line breaks, and where each one starts.
	/// </summary>
	public class Lines
	{
		public readonly string Text;
		/// <summary>The lines with their line breaks ("\n" or "\r\n"); the last line has none.</summary>
		public readonly string[] Full;
		/// <summary>The lines without their line breaks.</summary>
		public readonly string[] Text2;
		readonly int[] _Starts;

		public Lines(string text)
		{
			Text = text;
			var lines = text.Split('\n');
			Full = new string[lines.Length];
			Text2 = new string[lines.Length];
			_Starts = new int[lines.Length];
			int offset = 0;
			for (int i = 0; i < lines.Length; i++)
			{
				_Starts[i] = offset;
				bool last = i == lines.Length - 1;
				Full[i] = last ? lines[i] : lines[i] + "\n";
				Text2[i] = !last && lines[i].EndsWith("\r") ? lines[i].Substring(0, lines[i].Length - 1) : lines[i];
				offset += Full[i].Length;
			}
		}

		public int Count => Text2.Length;

		/// <summary>Where a line starts; the line after the last one starts at the text's end.</summary>
		public int StartOffset(int line) => line < _Starts.Length ? _Starts[line] : Text.Length;

		public string Terminator(int line) => Full[line].Substring(Text2[line].Length);

		public SourceCoordinates ToCoordinates(int offset)
		{
			int line = Array.BinarySearch(_Starts, offset);
			if (line < 0)
				line = ~line - 1;
			line = Math.Max(0, line);
			return new SourceCoordinates(line, Math.Min(offset - _Starts[line], Text2[line].Length));
		}

		public string GetLinesText(int start, int count)
		{
			int begin = StartOffset(start), end = StartOffset(start + count);
			return Text.Substring(begin, end - begin);
		}
	}

	/// <summary>
	/// A change of the text: a run of lines or one line changed in place.
	/// </summary>
	public abstract class DiffChange : EditChange
	{
	}

	/// <summary>
	/// A change that shows its highlight on the lines it removed.
	/// </summary>
	public interface IHighlightedChange
	{
	}

	/// <summary>
	/// Lines removed from the original text and/or lines inserted in their place; Range counts
	/// lines.
	/// </summary>
	public class RangeChange : DiffChange
	{
		readonly Lines _Old, _New;
		IHighlightedChange _Highlight;

		internal RangeChange(Lines oldLines, Lines newLines, TokenDiff.TokenRange range)
		{
			_Old = oldLines;
			_New = newLines;
			Range = range;
		}

		public TokenDiff.TokenRange Range { get; }

		public void SetHighlight(IHighlightedChange highlight) => _Highlight = highlight;
		public IHighlightedChange GetHighlight() => _Highlight;

		public override SourceRange GetOldRange() => new SourceRange(new SourceCoordinates(Range.OldStart, 0), new SourceCoordinates(Range.OldStart + Range.OldLength, 0));
		public override SourceRange GetNewRange() => new SourceRange(new SourceCoordinates(Range.NewStart, 0), new SourceCoordinates(Range.NewStart + Range.NewLength, 0));

		/// <summary>Puts the removed lines back in place of the inserted ones.</summary>
		public override TextEdit GetRevertEdit() => LineRangeEdit(_New, _Old, Range.NewStart, Range.NewLength, Range.OldStart, Range.OldLength);

		public string OldText => _Old.GetLinesText(Range.OldStart, Range.OldLength);
		public string NewText => _New.GetLinesText(Range.NewStart, Range.NewLength);
	}

	/// <summary>
	/// A line changed in place: the spans of characters that differ between its old and its new
	/// text.
	/// </summary>
	public class InsertedBlockChange : DiffChange
	{
		object _Anchor;

		internal InsertedBlockChange(Lines oldLines, Lines newLines, int oldLine, int newLine)
		{
			OldLine = oldLine;
			NewLine = newLine;
			OldText = oldLines.Text2[oldLine];
			NewText = newLines.Text2[newLine];
			var oldTokens = Tokenize(OldText);
			var newTokens = Tokenize(NewText);
			var spans = new List<TokenSpanChange>();
			foreach (var hunk in TokenDiff.Compare(oldTokens.Select(t => t.Text).ToArray(), newTokens.Select(t => t.Text).ToArray(), StringComparer.Ordinal))
			{
				int oldStart = hunk.OldStart < oldTokens.Count ? oldTokens[hunk.OldStart].Offset : OldText.Length;
				int oldEnd = hunk.OldStart + hunk.OldLength < oldTokens.Count ? oldTokens[hunk.OldStart + hunk.OldLength].Offset : OldText.Length;
				int newStart = hunk.NewStart < newTokens.Count ? newTokens[hunk.NewStart].Offset : NewText.Length;
				int newEnd = hunk.NewStart + hunk.NewLength < newTokens.Count ? newTokens[hunk.NewStart + hunk.NewLength].Offset : NewText.Length;
				spans.Add(new TokenSpanChange(this, new TokenDiff.TokenRange(oldStart, oldEnd - oldStart, newStart, newEnd - newStart)));
			}
			Edits = spans.ToArray();
		}

		public int OldLine { get; }
		public int NewLine { get; }
		public string OldText { get; }
		public string NewText { get; }
		public TokenSpanChange[] Edits { get; }
		public TokenSpanChange[] Spans => Edits;

		/// <summary>
		/// The line of the original text that shows what was deleted from this line.
		/// </summary>
		public void SetAnchor(object anchor) => _Anchor = anchor;
		public LineSegment2 GetDeletionHost() => _Anchor as LineSegment2;

		public override SourceRange GetOldRange() => SourceRange.MakeSingleLine(OldLine, 0, OldText.Length);
		public override SourceRange GetNewRange() => SourceRange.MakeSingleLine(NewLine, 0, NewText.Length);
		public override TextEdit GetRevertEdit() => new TextEdit(GetNewRange(), OldText, ReplaceMode.Normal);

		static List<(string Text, int Offset)> Tokenize(string line)
		{
			// Words, runs of blanks and single other characters are compared as whole tokens.
			var result = new List<(string, int)>();
			int i = 0;
			while (i < line.Length)
			{
				int start = i;
				if (char.IsLetterOrDigit(line[i]) || line[i] == '_')
					while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] == '_'))
						i++;
				else if (char.IsWhiteSpace(line[i]))
					while (i < line.Length && char.IsWhiteSpace(line[i]))
						i++;
				else
					i++;
				result.Add((line.Substring(start, i - start), start));
			}
			return result;
		}

		/// <summary>
		/// A span of characters of the line that changed; Range counts characters.
		/// </summary>
		public class TokenSpanChange : EditChange
		{
			readonly InsertedBlockChange _Line;

			internal TokenSpanChange(InsertedBlockChange line, TokenDiff.TokenRange range)
			{
				_Line = line;
				Range = range;
			}

			public TokenDiff.TokenRange Range { get; }
			public string OldText => _Line.OldText.Substring(Range.OldStart, Range.OldLength);
			public string NewText => _Line.NewText.Substring(Range.NewStart, Range.NewLength);

			public override SourceRange GetOldRange() => SourceRange.MakeSingleLine(_Line.OldLine, Range.OldStart, Range.GetOldEnd());
			public override SourceRange GetNewRange() => SourceRange.MakeSingleLine(_Line.NewLine, Range.NewStart, Range.NewEnd());
			public override TextEdit GetRevertEdit() => new TextEdit(GetNewRange(), OldText, ReplaceMode.Normal);

			/// <summary>
			/// True for a change of the line's indentation alone; diff then holds the old and the new
			/// indentation.
			/// </summary>
			public bool TryGetIndentationDiff(ref LineDiffInfo diff)
			{
				if (Range.OldStart != 0 || Range.NewStart != 0 || OldText.Trim().Length > 0 || NewText.Trim().Length > 0)
					return false;
				diff = new LineDiffInfo(OldText, NewText);
				return true;
			}
		}
	}

	/// <summary>
	/// The indentation of a line before and after a change.
	/// </summary>
	public struct LineDiffInfo
	{
		public readonly string OldIndent, NewIndent;

		public LineDiffInfo(string oldIndent, string newIndent)
		{
			OldIndent = oldIndent ?? "";
			NewIndent = newIndent ?? "";
		}

		public bool IsIndentationChange() => OldIndent != null && NewIndent != null && OldIndent != NewIndent;
	}
}

public enum DiffOptions
{
	Default,
	/// <summary>Changed lines are not compared word by word.</summary>
	ByLine,
}

/// <summary>
/// A change that can be reviewed: its place in the old and the new text, the edit that reverts it,
/// the action that shows the decision in the editor, and the decision.
/// </summary>
public abstract class EditChange
{
	IReviewAction _ReviewAction;
	ChangeDecision _Decision;

	public abstract SourceRange GetOldRange();
	public abstract SourceRange GetNewRange();
	/// <summary>The edit that puts the old text back, in the coordinates of the new text.</summary>
	public abstract TextEdit GetRevertEdit();

	public IReviewAction GetReviewAction() => _ReviewAction;
	public void SetReviewAction(IReviewAction action) => _ReviewAction = action;

	public ChangeDecision GetDecision() => _Decision;
	public void SetDecision(ChangeDecision decision) => _Decision = decision;

	/// <summary>
	/// Puts the change back to undecided before a review starts.
	/// </summary>
	public void BeginReview()
	{
		_Decision = ChangeDecision.Pending;
		_ReviewAction = null;
	}
}

public enum ChangeDecision
{
	Pending,
	Accepted,
	Rejected,
}

/// <summary>
/// What the editor does when the change it shows is accepted or rejected.
/// </summary>
public interface IReviewAction
{
	void Apply();
	ReviewMarker GetMarker();
	event TypedEventHandler<IReviewAction, ActionEventArgs> Resolved;
}

public class ActionEventArgs : EventArgs
{
	/// <summary>Set by a handler that cleared the mark of the line the change was on.</summary>
	public bool LineTagCleared { get; set; }
}

/// <summary>
/// Compares two sequences (the lines of two texts, the words of two lines) and finds the runs
/// that differ, with the shortest edit script (Myers' algorithm).
/// </summary>
public static class TokenDiff
{
	/// <summary>
	/// A run of elements removed from the old sequence and inserted in the new one.
	/// </summary>
	public struct TokenRange
	{
		public readonly int OldStart, OldLength, NewStart, NewLength;

		public TokenRange(int oldStart, int oldLength, int newStart, int newLength)
		{
			OldStart = oldStart;
			OldLength = oldLength;
			NewStart = newStart;
			NewLength = newLength;
		}

		public int GetOldEnd() => OldStart + OldLength;
		public int OldEnd() => GetOldEnd();
		public int NewEnd() => NewStart + NewLength;

		public override string ToString() => $"-{OldStart}+{OldLength} => -{NewStart}+{NewLength}";
	}

	const long MaxTraceSize = 20000000;

	public static List<TokenRange> Compare<T>(T[] oldItems, T[] newItems, IEqualityComparer<T> comparer)
	{
		// The common start and end are left out of the search.
		int prefix = 0;
		while (prefix < oldItems.Length && prefix < newItems.Length && comparer.Equals(oldItems[prefix], newItems[prefix]))
			prefix++;
		int suffix = 0;
		while (suffix < oldItems.Length - prefix && suffix < newItems.Length - prefix && comparer.Equals(oldItems[oldItems.Length - 1 - suffix], newItems[newItems.Length - 1 - suffix]))
			suffix++;

		int n = oldItems.Length - prefix - suffix, m = newItems.Length - prefix - suffix;
		var matches = new List<(int Old, int New)>();
		if (n > 0 && m > 0)
			FindMatches(oldItems, newItems, prefix, n, m, comparer, matches);

		// The runs between matched elements are the changes.
		var result = new List<TokenRange>();
		int oldPos = prefix, newPos = prefix;
		matches.Add((prefix + n, prefix + m));
		foreach (var match in matches)
		{
			if (match.Old > oldPos || match.New > newPos)
				result.Add(new TokenRange(oldPos, match.Old - oldPos, newPos, match.New - newPos));
			oldPos = match.Old + 1;
			newPos = match.New + 1;
		}
		return result;
	}

	/// <summary>
	/// Adds the matched pairs (in order) of the shortest edit script between
	/// oldItems[offset..offset+n) and newItems[offset..offset+m).
	/// </summary>
	static void FindMatches<T>(T[] a, T[] b, int offset, int n, int m, IEqualityComparer<T> comparer, List<(int, int)> matches)
	{
		int max = n + m;
		var v = new int[2 * max + 2];
		var trace = new List<int[]>();
		int d;
		for (d = 0; d <= max; d++)
		{
			// Texts that differ almost everywhere would need too much memory for the trace; they
			// are taken as one change.
			if ((long)(d + 1) * v.Length > MaxTraceSize)
				return;
			trace.Add((int[])v.Clone());
			bool done = false;
			for (int k = -d; k <= d; k += 2)
			{
				int x = k == -d || k != d && v[max + k - 1] < v[max + k + 1] ? v[max + k + 1] : v[max + k - 1] + 1;
				int y = x - k;
				while (x < n && y < m && comparer.Equals(a[offset + x], b[offset + y]))
				{
					x++;
					y++;
				}
				v[max + k] = x;
				if (x >= n && y >= m)
				{
					done = true;
					break;
				}
			}
			if (done)
				break;
		}

		// Walks the trace back from the end, collecting the diagonal (matching) moves.
		var reversed = new List<(int, int)>();
		int cx = n, cy = m;
		for (; d > 0; d--)
		{
			var pv = trace[d];
			int k = cx - cy;
			int prevK = k == -d || k != d && pv[max + k - 1] < pv[max + k + 1] ? k + 1 : k - 1;
			int prevX = pv[max + prevK], prevY = prevX - prevK;
			while (cx > prevX && cy > prevY)
			{
				cx--;
				cy--;
				reversed.Add((offset + cx, offset + cy));
			}
			cx = prevX;
			cy = prevY;
		}
		while (cx > 0 && cy > 0)
		{
			cx--;
			cy--;
			reversed.Add((offset + cx, offset + cy));
		}
		reversed.Reverse();
		matches.AddRange(reversed);
	}
}
