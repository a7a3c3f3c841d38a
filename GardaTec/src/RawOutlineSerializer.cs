/*
 * Records a document's per-line tokens, foldings and text into a Folding object so its
 * highlighting can be replayed later, and reads that data back from bytes together with a table of
 * symbol ids. CreateSymbolTable maps those stored ids to token kinds from a CompileSettings.
 * HighlightingSource then holds the loaded Folding and the SymbolLookup and hands out sessions
 * whose tokenizer serves the stored tokens line by line. The session does not run a tokenizer of
 * its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing;
using DravidorDevTools.Editor.Interfaces;

internal static class TokenizationBuilder
{
    /// <summary>
    /// Tokenizes every line now, so the highlighting can be replayed later without the language
    /// tokenizer. Documents without folding store an empty folding list.
    /// </summary>
    public static Folding.DocumentData BuildTokenizedDocument(SourceDocument document)
    {
        // The same table instance is used by Tokenize and then passed to DocumentData with the
        // result, so symbol ids in the stored tokens and the table stay paired.
        Folding.TokenKindTable cache = new Folding.TokenKindTable();
        var tokenizer = document.LanguageTokenizer;
        string[] lines = document.GetDocumentLines();
        return new Folding.DocumentData(new Folding() { LanguageKey = document.DocumentKey, LanguageName = document.LanguageName, TokenizedLines = cache.Tokenize(tokenizer, document.BuildTokenizationTemplate(), lines), Foldings = document.Folding?.GetFoldings() ?? Array.Empty<Folding.FoldingDescriptor>() }, document.GetDocumentText(), cache);
    }

    /// <summary>
    /// The bytes are wrapped in a stream that is disposed once Read returns; the symbol table comes
    /// back through the out parameter alongside the Folding.
    /// </summary>
    public static Folding LoadFromBytes(byte[] data, out Folding.SymbolTable symbols)
    {
        using (MemoryStream s = new MemoryStream(data))
            return Folding.Read(s, out symbols);
    }

    internal static SymbolLookup CreateSymbolTable(Folding.SymbolTable symbols, CompileSettings source)
    {
        Dictionary<int, ChunkSource> table = new Dictionary<int, ChunkSource>();
        // Only symbols whose source matches the given source are resolved. If source is null, the
        // table is empty.
        foreach (var m in symbols.GetEntries())
            if (source != null && m.Value.Source == source.GetTokenSourceName())
            {
                // Any exception from the name lookup is swallowed, so a symbol that cannot be
                // resolved is simply left out of the table instead of stopping the whole build; a
                // null result is left out too.
                try
                {
                    var v = source.FindTokenKind(m.Value.Name);
                    if (v != null)
                        table[m.Key] = v;
                }
                catch
                {
                }
            }
        return new SymbolLookup(table);
    }

    public class SymbolLookup
    {
        readonly Dictionary<int, ChunkSource> entries;
        public SymbolLookup(Dictionary<int, ChunkSource> entries)
        {
            this.entries = entries;
        }

        /// <summary>
        /// Any id missing from the table also yields null, so a token whose kind could not be
        /// resolved is still produced, just without a kind, rather than raising an error.
        /// </summary>
        public ChunkSource Find(int id)
        {
            // Id 0 is always treated as having no entry.
            if (id == 0)
                return null;

            ChunkSource v;
            if (entries.TryGetValue(id, out v))
                return v;
            return null;
        }
    }
}

/// <summary>
/// All sessions made by CreateBackend share this object's cached data, symbol lookup and settings;
/// their tokenizers read the owner's fields directly.
/// </summary>
internal class HighlightingSource : DocumentLanguageService.ILanguageDriverHandle
{
    public HighlightingSource(Folding data, TokenizationBuilder.SymbolLookup symbols, IndexSettings settings)
    {
        tokenizedData = data;
        this.symbols = symbols;
        indexSettings = settings;
    }

    Folding tokenizedData;
    TokenizationBuilder.SymbolLookup symbols;
    readonly IndexSettings indexSettings;
    public ILanguageBackend CreateBackend(IBackendHost context)
    {
        return new TokenSession(this, context);
    }

    /// <summary>
    /// Returns null; the settings given to the constructor are reached only through
    /// TokenSession.FindDefinition.
    /// </summary>
    public IndexSettings GetDriver()
    {
        return null;
    }

    class LineTokenizer : ILexer
    {
        public LineTokenizer(HighlightingSource owner)
        {
            this.owner = owner;
        }

        private readonly HighlightingSource owner;
        public IEnumerable<LexToken> TokenizeLine(LexerLineInput line, ref LexerState state)
        {
            var lineIndex = line.LineIndex;
            // Lines outside the cached range, such as lines added after the cache was built, yield
            // no tokens.
            if (lineIndex < 0 || lineIndex >= owner.tokenizedData.TokenizedLines.Length)
                return Enumerable.Empty<LexToken>();
            // Each cached token gives a start offset and a length, so the end is start plus
            // length; a token at 4 with length 3 spans 4 to 7.
            return owner.tokenizedData.TokenizedLines[lineIndex].Tokens.Select(t => new LexToken(owner.symbols.Find(t.Symbol), t.Start, t.Start + t.Length, line.Text));
        }
    }

    /// <summary>
    /// Only the tokenizer and definition lookup do any work: completions return the default result
    /// and typed characters, changes and dirty notifications are ignored, so highlighting comes
    /// solely from the cached tokens.
    /// </summary>
    class TokenSession : ILanguageBackend, IDisposable, ISymbolBackend
    {
        private HighlightingSource owner;
        private IBackendHost context;
        private LineTokenizer tokenizer;

        public TokenSession(HighlightingSource owner, IBackendHost context)
        {
            this.owner = owner;
            this.context = context;
            tokenizer = new LineTokenizer(owner);
        }

        public ILexer Tokenizer { get { return tokenizer; } }
        public DocumentSnapshot Navigator { get { return null; } }
        public ILanguageRequestHandler Annotator { get { return null; } }


        public void Dispose()
        {
        }

        public IndentationResult<BackendIndentationEdit> GetCompletions(IEditorSelection selection, SourceCoordinates position, string prefix, EditingParameters parameters)
        {
            return default(IndentationResult<BackendIndentationEdit>);
        }

        public void OnCharTyped(IEditorSelection selection, char typedChar)
        {
        }

        public void ApplyChanges(IEditorSelection selection, ChangeSource source, CoordinateChange changes)
        {
        }

        public void MarkDirty(IEditorSelection selection, BackendNotificationEventArgs reason)
        {
        }

        /// <summary>
        /// Delegates only when the stored settings object also implements IDecoder; otherwise the
        /// result is null.
        /// </summary>
        public WatchRequestSink FindDefinition(IEditorSelection selection, SourceCoordinates position)
        {
            return (owner.indexSettings as IDecoder)?.FindSymbolAt(selection, position, null);
        }
    }
}
