using System.Collections.Generic;
using DravidorDevTools.Documents;

namespace DravidorDevTools.Editor.Coordinates
{
	/// <summary>
	/// One coloured run of a line, as a lexer returns it: the object that tells what the run is
	/// (usually a ChunkSource) and its start and end offsets in the line's text.
	/// </summary>
	public struct LexToken
	{
		public readonly object Source;
		public readonly int Start;
		public readonly int End;
		readonly string _LineText;

		public LexToken(object source, int start, int end, string lineText)
		{
			Source = source;
			Start = start;
			End = end;
			_LineText = lineText;
		}

		public int StartOffset => Start;
		public int EndOffset => End;
		public int Length => End - Start;

		/// <summary>The token's source when it is a chunk type; null for other sources.</summary>
		public ChunkSource Chunk => Source as ChunkSource;
		public ChunkSource Type => Chunk;

		/// <summary>
		/// Whether typing the token should open completion ('.', "->", "::") or a signature hint
		/// ('(' and ',').
		/// </summary>
		public LexTokenFlags TriggerFlags
		{
			get
			{
				switch (GetText(null))
				{
					case ".":
					case "->":
					case "::":
						return LexTokenFlags.CompletionTrigger;
					case "(":
					case ",":
						return LexTokenFlags.SignatureTrigger;
					default:
						return default(LexTokenFlags);
				}
			}
		}

		/// <summary>
		/// The token's text in the given line, or in the line it was made from when none is given.
		/// Offsets past the end of the text are clipped.
		/// </summary>
		public string GetText(string line)
		{
			line = line ?? _LineText ?? "";
			int start = System.Math.Max(0, System.Math.Min(Start, line.Length));
			int end = System.Math.Max(start, System.Math.Min(End, line.Length));
			return line.Substring(start, end - start);
		}

		public override string ToString() => GetText(null);
	}

	/// <summary>
	/// What a lexer is asked to tokenize: one line's text and index, with the document it comes from.
	/// </summary>
	public class LexerLineInput
	{
		public readonly string Text;
		public readonly int LineIndex;
		public readonly object Snapshot;
		public readonly object Options;
		public readonly ScanFlags Flags;
		public readonly DocumentPath Path;

		public LexerLineInput(string text, int lineIndex, object snapshot, object options, ScanFlags flags, DocumentPath path)
		{
			Text = text;
			LineIndex = lineIndex;
			Snapshot = snapshot;
			Options = options;
			Flags = flags;
			Path = path;
		}


		/// <summary>A request for another line of the same document, with the same options.</summary>
		public LexerLineInput ForLine(string text, int lineIndex) => new LexerLineInput(text, lineIndex, Snapshot, Options, Flags, Path);
	}

	/// <summary>
	/// The state a lexer carries from one line to the next (for example, inside a block comment).
	/// Lines whose incoming states match need not be tokenized again.
	/// </summary>
	public interface LexerState
	{
		bool Matches(LexerState other);
	}

	public interface ILexer
	{
		/// <summary>
		/// Returns the line's tokens (null when it has none) and updates the state passed on to
		/// the next line.
		/// </summary>
		IEnumerable<LexToken> TokenizeLine(LexerLineInput line, ref LexerState state);
	}

	/// <summary>
	/// What smart indentation decided for a new line: either a fixed indentation, or an edit that
	/// applies it.
	/// </summary>
	public struct IndentationResult<T>
	{
		public readonly T Apply;
		public readonly string Indent;

		public IndentationResult(T apply)
		{
			Apply = apply;
			Indent = null;
		}

		public IndentationResult(string indent)
		{
			Apply = default(T);
			Indent = indent;
		}
	}
}
