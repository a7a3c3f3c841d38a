using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Parsing.BuildLog;

/// <summary>A tag that output written for a command carries (for example, the echo of its input).</summary>
public abstract class CommandResult
{
}

/// <summary>What a terminal remembers about a command it started; handlers of the start event create it.</summary>
public interface CommandInfo
{
}

/// <summary>An inclusive range of lines.</summary>
public struct LineRange
{
	public readonly int Start;
	public readonly int End;

	public LineRange(int start, int end)
	{
		Start = start;
		End = end;
	}

	public bool Contains(int line) => line >= Start && line <= End;

	public override string ToString() => Start == End ? (Start + 1).ToString() : (Start + 1) + "-" + (End + 1);
}

/// <summary>Links that a command's output shows.</summary>
public static class HyperlinkGroupBuilder
{
	/// <summary>Something a link opens when clicked.</summary>
	public interface ShowableLink
	{
		bool IsValid { get; }
		void Invoke();
	}
}

/// <summary>A link in a terminal's text: the characters [Start, Start + Length) of a line.</summary>
public class TextHyperlink
{
	public readonly int Line;
	public readonly int Start;
	public readonly int Length;
	public readonly HyperlinkGroupBuilder.ShowableLink Link;

	public TextHyperlink(int line, int start, int length, HyperlinkGroupBuilder.ShowableLink link)
	{
		Line = line;
		Start = start;
		Length = length;
		Link = link;
	}

}

/// <summary>A build message found in a command's output, with the output lines it was read from.</summary>
public class ParsedMessageWithLocation
{
	public readonly BuildMessageRecord Message;
	public readonly LineRange Lines;

	public ParsedMessageWithLocation(BuildMessageRecord message, LineRange lines)
	{
		Message = message;
		Lines = lines;
	}
}

/// <summary>Messages found in a command's output, which can be shown in the error list.</summary>
public interface CommandSet
{
	ParsedMessageWithLocation[] Messages { get; }
}

/// <summary>What scanning a finished command's output found: its messages, a summary and the links to place.</summary>
public interface IPostCompletionCommandSummaryAnalysis : CommandSet
{
	string Summary { get; }
	TextHyperlink[] Hyperlinks { get; }
}

/// <summary>A scan of a finished command's output, run on a background thread.</summary>
public interface XBuildScanningJobBase
{
	IPostCompletionCommandSummaryAnalysis RunFromBackgroundThread(TaskContext context);
}

/// <summary>The actions offered under a command's exit note.</summary>
public interface IQuickActions
{
	IEnumerable<EditAction> Items { get; }
}

public interface IQuickActionsHost : IQuickActions
{
}

/// <summary>An attachment that can scan its command's output for messages.</summary>
public interface ICommandOutputTextBlockGenerator
{
	XBuildScanningJobBase CreateMessageExtractionJob();
}

/// <summary>An action shown as a link with an icon.</summary>
public class LinkOpeningControlBundle : EditAction
{
	public readonly string Text;
	public readonly Action Action;
	public GardaTec.CommonActionIcons? Icon { get; private set; }

	public LinkOpeningControlBundle(string text, Action action)
	{
		Text = text;
		Action = action;
	}

	public void SetIcon(GardaTec.CommonActionIcons icon) => Icon = icon;

	public void Invoke() => Action?.Invoke();

	public override string ToString() => Text;
}

/// <summary>
/// The lines of a command's output as the terminal shows them, from the line after the command
/// up to its exit note. Each line is one logical line of the output.
/// </summary>
public class CachedLineList
{
	/// <summary>A place in the terminal's text: a line and a character in it.</summary>
	public struct TextLocation
	{
		public int LineIndex;
		public int CharOffset;
	}

	/// <summary>One logical output line and the terminal lines it covers.</summary>
	public struct BuildLine
	{
		readonly string _Text;

		public BuildLine(int lineNumber, string text)
		{
			LineNumber = lineNumber;
			_Text = text ?? "";
			TotalLength = new[] { _Text.Length };
		}

		/// <summary>The terminal line the output line starts on.</summary>
		public int LineNumber { get; }

		/// <summary>The length of each terminal line the output line covers; null for no line.</summary>
		public int[] TotalLength { get; }

		public string GetContents() => _Text;
		public string GetText() => _Text;

		/// <summary>Where a character of the output line is shown.</summary>
		public TextLocation TranslateFileIndexToTextLocation(int index)
		{
			int line = LineNumber;
			foreach (var length in TotalLength ?? Array.Empty<int>())
			{
				if (index <= length)
					break;
				index -= length;
				line++;
			}
			return new TextLocation { LineIndex = line, CharOffset = index };
		}

		public override string ToString() => _Text;
	}

	public CachedLineList(IEnumerable<BuildLine> lines)
	{
		Lines = lines?.ToArray() ?? Array.Empty<BuildLine>();
	}

	public BuildLine[] Lines { get; }

	public bool HasData() => Lines.Length > 0;

	/// <summary>The text of the lines, or null when there is none.</summary>
	public string[] TryGetLines() => HasData() ? Lines.Select(l => l.GetText()).ToArray() : null;
}
