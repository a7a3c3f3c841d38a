using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Editor.Coordinates;

namespace DravidorDevTools.Parsing.SemanticOutline
{
    /// <summary>What an outline parser tells about itself: the settings it runs with, how its language names symbols, and its driver.</summary>
    public interface ISemanticOutlineProvider
    {
        ParserOptions Options { get; }
        FileNameSchema Settings { get; }
        string DriverID { get; }
    }

    /// <summary>
    /// The base of an outline parser that rebuilds the outline of a source snapshot
    /// (CreateOutlineRebuilder). It is the IDE's outline parser of a language
    /// (OutlineLanguageParser): an outline is the one its rebuilder makes of the text, and the
    /// symbols are named as the parser's name schema (ISemanticOutlineProvider.Settings) says.
    /// </summary>
    public abstract class SemanticOutlineParserBase : OutlineLanguageParser
    {
        public abstract IFuture<OutlineRebuild.ISemanticOutlinePortion> CreateOutlineRebuilder(OutlineRebuild.ParsedSourceProcessingSession session);

        /// <summary>The lexer of the language's text.</summary>
        protected abstract ILexer GetLexer();

        /// <summary>Whether a token with this text can name a symbol.</summary>
        protected abstract bool IsValidIdentifier(LexerToken token, string text);

        public override IReconstructedSemanticOutline ComputeSemanticOutline(ITraceSource input, CancelFlag cancel)
            => CreateOutlineRebuilder(new OutlineRebuild.ParsedSourceProcessingSession(input)).Rebuild(cancel)?.Outline;

        public override INameFormatter GetNameFormatter() => (this as ISemanticOutlineProvider)?.Settings;
    }

    /// <summary>Work that gives its result when it is run (Rebuild).</summary>
    public interface IFuture<T>
    {
        T Rebuild(RebuildContext context);
    }

    /// <summary>The rebuilding of an outline from a snapshot of its source.</summary>
    public static class OutlineRebuild
    {
        /// <summary>A source being processed: the snapshot of its text that the outline is rebuilt from.</summary>
        public class ParsedSourceProcessingSession
        {
            readonly SourceSnapshot _Snapshot;

            public ParsedSourceProcessingSession(SourceSnapshot snapshot) => _Snapshot = snapshot;

            public SourceSnapshot GetSourceSnapshot() => _Snapshot;
        }

        /// <summary>The rebuilt outline of a source, and the build result (its function definitions) made from it.</summary>
        public interface ISemanticOutlinePortion
        {
            OutlineInfo Info { get; }
            ReconstructedSemanticOutlineBase Outline { get; }
            OutlineBuildResult Build(OutlineBuildRequest request);
        }
    }

    /// <summary>An outline that a parser reconstructed from the text of a source.</summary>
    public interface ReconstructedSemanticOutlineBase : IReconstructedSemanticOutline
    {
    }

    /// <summary>What a build of an outline is asked for.</summary>
    public class OutlineBuildRequest
    {
    }

    /// <summary>The function definitions a build of an outline found.</summary>
    public class OutlineBuildResult
    {
        public Dravidor.LanguageDriver.CSharp.CSFunctionDetails[] Functions;
    }

    /// <summary>How a language names its symbols: its components joined with a separator; the language is the key of its symbol index.</summary>
    public class SimpleFileNameSchema : INameFormatter
    {
        readonly string _Language;
        readonly string _Separator;

        public SimpleFileNameSchema(string language, string separator)
        {
            _Language = language;
            _Separator = separator;
        }

        public string FormatName(IndexableName name, NameFormat format) => name.GetFullName(_Separator, format);

        public string GetLanguageKey() => _Language;
    }

    /// <summary>Groups outline nodes that stand next to each other.</summary>
    public static class OutlineNodeGrouping
    {
        /// <summary>The nodes in order, with each run of consecutive nodes that match <paramref name="isGrouped"/> replaced by the one node <paramref name="makeGroup"/> makes of the run.</summary>
        public static T[] GroupConsecutive<T>(T[] nodes, Func<T, bool> isGrouped, Func<T[], T> makeGroup)
        {
            var result = new List<T>();
            var run = new List<T>();
            foreach (var node in nodes.Append(default(T)))
            {
                if (node != null && isGrouped(node))
                {
                    run.Add(node);
                    continue;
                }
                if (run.Count > 0)
                    result.Add(makeGroup(run.ToArray()));
                run.Clear();
                if (node != null)
                    result.Add(node);
            }
            return result.ToArray();
        }
    }

    /// <summary>Who highlights a span of source text.</summary>
    public enum HighlightingSource
    {
        SemanticOutline,
    }

    /// <summary>A span of source text (offsets in it) highlighted as a kind of token.</summary>
    public struct HighlightSpan
    {
        public readonly int Start;
        public readonly int Length;
        public readonly Dravidor.LanguageDriver.CSharp.CSharpTokenType Kind;

        public HighlightSpan(int start, int length, Dravidor.LanguageDriver.CSharp.CSharpTokenType kind)
        {
            Start = start;
            Length = length;
            Kind = kind;
        }
    }

    /// <summary>The text of a source as it was parsed, with the spans each highlighting source highlights in it.</summary>
    public class SourceCode
    {
        readonly Dictionary<HighlightingSource, HighlightSpan[]> _Spans = new Dictionary<HighlightingSource, HighlightSpan[]>();

        public SourceCode(string sourceText)
        {
            SourceText = sourceText ?? "";
        }

        public string SourceText { get; }

        public void SetHighlightingSpans(IEnumerable<HighlightSpan> spans, HighlightingSource source)
        {
            lock (_Spans)
                _Spans[source] = spans?.ToArray() ?? Array.Empty<HighlightSpan>();
        }
    }
}
