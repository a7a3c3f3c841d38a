/*
 * Lexes source lines into per-line token lists, edits those lists in place, then writes them as a
 * flat binary token stream, optionally merging a diff. Fold ranges become start and end markers on
 * boundary tokens, changed original text is restyled, and new text from the modified document is
 * spliced in. Each of these edits depends on FindTokenIndex splitting tokens so that a character
 * offset lands on a token boundary. Each token is then written with a flag byte built from its
 * kind, padding status and markers, and each line ends with a newline token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DravidorDevTools.Editor.Coordinates;

internal class SyntaxBinaryExporter
{
    private ILexer lexer;

    public SyntaxBinaryExporter(ILexer lexer)
    {
        this.lexer = lexer;
    }

    /// <summary>
    /// Without changes the modified document is not tokenized and only the original is exported.
    /// The MemoryStream is closed when TokenWriter disposes its BinaryWriter, but ToArray still
    /// returns the written bytes.
    /// </summary>
    public ExportResult ExportBytes(DocumentModel modified, DocumentModel original, ChangeSet changes, Folding.FoldingDescriptor[] foldings)
    {
        List<TokenizedLine> originalLines = Tokenize(Enumerable.Range(0, original.GetLineCount()).Select(l => original.GetLine(l).Text).ToArray());
        List<TokenizedLine> modifiedLines = null;
        if (changes != null)
        {
            modifiedLines = Tokenize(Enumerable.Range(0, modified.GetLineCount()).Select(l => modified.GetLine(l).Text).ToArray());
        }

        MemoryStream stream = new MemoryStream();
        WriteTokens(stream, originalLines, modifiedLines, changes, foldings);
        return new ExportResult(stream.ToArray());
    }

    /// <summary>
    /// The target is closed on return, because the BinaryWriter inside TokenWriter is created
    /// without leaveOpen.
    /// </summary>
    public void ExportToStream(Stream target, string[] lines, Folding.FoldingDescriptor[] foldings)
    {
        List<TokenizedLine> tokenizedLines = Tokenize(lines);
        WriteTokens(target, tokenizedLines, null, null, foldings);
    }

    private void WriteTokens(Stream target, List<TokenizedLine> lines, List<TokenizedLine> modifiedLines, ChangeSet changes, Folding.FoldingDescriptor[] foldings)
    {
        // Markers are placed before the diff is merged, so fold coordinates refer to the original
        // lines; single-line folds get no markers.
        foreach (Folding.FoldingDescriptor folding in Dravidor.Core.Tools.DataExtensions.EnsureNotNull<Folding.FoldingDescriptor>((IEnumerable<Folding.FoldingDescriptor>)foldings))
        {
            ExportToken start;
            SourceRange range = folding.Range;
            if (!range.IsSameLine)
            {
                // Both lookups may split a token so the markers sit exactly at the fold start and
                // at the first character past its end.
                start = GetTokenAt(lines, folding.Range.InclusiveStart);
                ExportToken end = GetTokenAt(lines, folding.Range.ExclusiveEnd);
                start.AddMarker(folding, true);
                end.AddMarker(folding, false);
            }
        }
        if (changes != null && modifiedLines != null)
        {
            // Marking has to come first because it addresses lines by original index, and the
            // later insertion of lines shifts those indexes.
            MarkOriginalChanges(lines, changes);
            InsertModifiedContent(lines, modifiedLines, changes);
        }

        using (TokenWriter writer = new TokenWriter(target))
        {
            foreach (TokenizedLine line in lines)
            {
                foreach (ExportToken token in line.Tokens)
                {
                    // Padding tokens map to the same kind bits as whitespace, so Bit5 sets them
                    // apart; Bit6 tells the reader that marker records follow.
                    ByteFlags flags = ByteFlags.None;
                    if (token.TokenType is PlainToken)
                    {
                        flags |= ByteFlags.Bit5;
                    }
                    if (token.HasMarkers)
                    {
                        flags |= ByteFlags.Bit6;
                    }

                    writer.WriteToken(GetTokenFlags(token.TokenType) | flags, token.Text, token.Style);
                    if ((flags & ByteFlags.Bit6) != 0)
                        token.WriteMarkers(writer);
                }
                writer.WriteToken(ByteFlags.LowThree, "\n", DetailLevel.None);
            }
        }
    }

    /// <summary>
    /// Splits a token if needed so one starts exactly at position. At end of line, e.g. offset 2 on
    /// "ab", the index equals the token count, so an empty untyped token is appended to carry the
    /// marker.
    /// </summary>
    private ExportToken GetTokenAt(List<TokenizedLine> lines, SourceCoordinates position)
    {
        TokenizedLine line = lines[position.Line];
        int index = line.FindTokenIndex(position.CharOffset);
        if (index >= line.Tokens.Count)
        {
            line.Tokens.Add(new ExportToken(null, ""));
            return line.Tokens[line.Tokens.Count - 1];
        }
        else
            return line.Tokens[index];
    }

    private void MarkOriginalChanges(List<TokenizedLine> lines, ChangeSet changes)
    {
        foreach (var section in changes.Changes)
        {
            var rangeChange = section as ChangeSet.RangeChange;
            if (rangeChange != null)
            {
                // A whole-line change restyles every old line in its range as Minimal and pads it
                // with a Minimal trailing space token.
                for (int r = 0; r < rangeChange.Range.OldLength; r++)
                {
                    var line = lines[rangeChange.Range.OldStart + r];
                    foreach (var t in line.Tokens)
                    {
                        t.Style = DetailLevel.Minimal;
                    }

                    line.Tokens.Add(new ExportToken(PlainToken.Instance, " ") { Style = DetailLevel.Minimal });
                }
            }
            else if (section is ChangeSet.InsertedBlockChange replace)
            {
                var sourceLine = lines[replace.OldLine];
                foreach (var rangeEditDescription in replace.Edits)
                {
                    if (rangeEditDescription.Range.OldLength != 0)
                    {
                        // Start is found before end; splitting at the later end offset inserts
                        // after startToken, so it stays valid. Span tokens become Minimal for a
                        // pure deletion and Full when new text replaces them.
                        var startToken = sourceLine.FindTokenIndex(rangeEditDescription.Range.OldStart);
                        var endToken = sourceLine.FindTokenIndex(rangeEditDescription.Range.OldEnd());
                        for (int i = startToken; i < endToken; i++)
                        {
                            if (rangeEditDescription.Range.NewLength == 0)
                                sourceLine.Tokens[i].Style = DetailLevel.Minimal;
                            else
                                sourceLine.Tokens[i].Style = DetailLevel.Full;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The modified TokenizedLine and token objects are inserted and restyled directly, not copied.
    /// </summary>
    private void InsertModifiedContent(List<TokenizedLine> lines, List<TokenizedLine> modifiedLines, ChangeSet changes)
    {
        // Changes are walked last to first, so lines or tokens inserted for one change don't shift
        // the original indexes and offsets of earlier changes; this holds when Changes are ordered
        // by position.
        foreach (ChangeSet.DiffChange change in Enumerable.Reverse<ChangeSet.DiffChange>((IEnumerable<ChangeSet.DiffChange>)changes.Changes))
        {
            ChangeSet.RangeChange rangeChange = change as ChangeSet.RangeChange;
            if (rangeChange != null)
            {
                // New lines go before the old lines they replace: OldStart 3 and NewLength 2 put
                // modified lines NewStart and NewStart+1 at indexes 3 and 4, pushing the old lines
                // to 5 onward.
                int insertAt = rangeChange.Range.OldStart;
                for (int r = 0; r < rangeChange.Range.NewLength; r++)
                {
                    TokenizedLine line = modifiedLines[rangeChange.Range.NewStart + r];
                    foreach (var token in line.Tokens)
                    {
                        token.Style = DetailLevel.Standard;
                    }

                    line.Tokens.Add(new ExportToken(PlainToken.Instance, " ") { Style = DetailLevel.Standard });
                    lines.Insert(insertAt++, line);
                }
            }
            else
            {
                var replace = change as ChangeSet.InsertedBlockChange;
                if (replace != null)
                {
                    TokenizedLine destinationLine = lines[replace.OldLine];
                    TokenizedLine sourceLine = modifiedLines[replace.NewLine];
                    foreach (var rangeEditDescription in replace.Edits.Reverse<ChangeSet.InsertedBlockChange.TokenSpanChange>())
                    {
                        // Only pure insertions are copied in; replaced spans keep the original
                        // tokens, which were already styled Full.
                        if (rangeEditDescription.Range.NewLength != 0 && rangeEditDescription.Range.OldLength == 0)
                        {
                            var startToken = sourceLine.FindTokenIndex(rangeEditDescription.Range.NewStart);
                            var endToken = sourceLine.FindTokenIndex(rangeEditDescription.Range.NewEnd());
                            int insertIndex = destinationLine.FindTokenIndex(rangeEditDescription.Range.OldStart);
                            for (int j = startToken; j < endToken; j++)
                            {
                                sourceLine.Tokens[j].Style = DetailLevel.Standard;
                                destinationLine.Tokens.Insert(insertIndex++, sourceLine.Tokens[j]);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lexer state passes by ref from line to line, so constructs spanning lines continue; line
    /// numbers start at 1.
    /// </summary>
    private List<TokenizedLine> Tokenize(string[] lines)
    {
        LexerState state = null;
        List<TokenizedLine> result = new List<TokenizedLine>();
        int lineNumber = 1;
        foreach (var line in lines)
        {
            IEnumerable<LexToken> items = lexer.TokenizeLine(new LexerLineInput(line, lineNumber, null, null, default(ScanFlags), new DravidorDevTools.Documents.DocumentPath()), ref state);
            items = EditorDocument5.TokenPostProcessor.Process(items, line);
            result.Add(new TokenizedLine(lineNumber, line, items.Select(a => new ExportToken(a, a.GetText(line)))));
            lineNumber++;
        }
        return result;
    }

    /// <summary>
    /// A null type, as on empty end-of-line tokens, gives None, and a type that is not TokenBase
    /// throws. Kinds not listed fall through to Bit0, like identifiers.
    /// </summary>
    private static ByteFlags GetTokenFlags(ChunkSource type)
    {
        if (type == null)
            return ByteFlags.None;
        TokenBase token = type as TokenBase;
        if (token == null)
            throw new Exception("Token type is not exportable");
        switch (token.GetKind())
        {
            case TokenKind.Whitespace:
                return ByteFlags.None;
            case TokenKind.PreprocessingDirective:
                return ByteFlags.LowPair;
            case TokenKind.Identifier:
                return ByteFlags.Bit0;
            case TokenKind.Keyword:
            case TokenKind.AccessSpecifier:
                return ByteFlags.Bit2Or0;
            case TokenKind.Comment:
                return ByteFlags.Bit0Or1;
            case TokenKind.NumericConstant:
            case TokenKind.StringLiteral:
            case TokenKind.CharacterLiteral:
                return ByteFlags.Bit2;
        }
        return ByteFlags.Bit0;
    }

    public readonly struct ExportResult
    {
        public readonly byte[] Data;

        public ExportResult(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// Writes the bytes to path and replaces any existing file.
        /// </summary>
        public void SaveToFile(string path)
        {
            File.WriteAllBytes(path, Data);
        }
    }

    /// <summary>
    /// A shared instance used for padding tokens; its Whitespace kind gives no kind bits, so
    /// WriteTokens marks it with Bit5.
    /// </summary>
    private class PlainToken : TokenBase, ChunkSource
    {
        public static readonly PlainToken Instance = new PlainToken();
        public override TokenKind Kind => TokenKind.Whitespace;
        public TokenFlags Flags => default(TokenFlags);
        public object RawValueForColorMapping => null;
        public object PresenterCache { get; set; }
    }

    private class TokenizedLine
    {
        public readonly int LineNumber;
        public readonly string Text;
        public readonly List<ExportToken> Tokens;

        public TokenizedLine(int lineNumber, string text, IEnumerable<ExportToken> tokens)
        {
            LineNumber = lineNumber;
            Text = text;
            Tokens = Enumerable.ToList<ExportToken>(tokens);
        }

        /// <summary>
        /// Returns the index of the token that starts at offset, splitting one in place when offset
        /// falls inside it. With tokens "foo","bar" and offset 4, "bar" becomes "b","ar" and 2 is
        /// returned. The total length returns Count, and a larger offset throws.
        /// </summary>
        public int FindTokenIndex(int offset)
        {
            int position = 0;
            for (int h = 0; h < Tokens.Count; h++)
            {
                if (position == offset)
                    return h;
                int length = Tokens[h].Text.Length;
                if (offset > position && offset < position + length)
                {
                    int splitAt = offset - position;
                    string head = Tokens[h].Text.Substring(0, splitAt);
                    string tail = Tokens[h].Text.Substring(splitAt);
                    // The head keeps the markers through WithText; the tail gets the same type and
                    // style but no markers.
                    Tokens[h] = Tokens[h].WithText(head);
                    this.Tokens.Insert(h + 1, new ExportToken(this.Tokens[h].TokenType, tail) { Style = this.Tokens[h].Style });
                    return h + 1;
                }

                position += length;
            }

            if (position == offset)
                return Tokens.Count;
            throw new ArgumentException("No token at offset " + offset.ToString());
        }
    }

    public class ExportToken
    {
        public readonly ChunkSource TokenType;
        public readonly string Text;
        public DetailLevel Style;
        /// <summary>
        /// The lists are created on first AddMarker, so HasMarkers turns true once any marker is
        /// added.
        /// </summary>
        private List<Folding.FoldingDescriptor> startMarkers;
        private List<Folding.FoldingDescriptor> endMarkers;
        public bool HasMarkers => endMarkers != null || startMarkers != null;

        public ExportToken(ChunkSource tokenType, string text)
        {
            TokenType = tokenType;
            Text = text;
            Style = DetailLevel.None;
        }

        public ExportToken(LexToken token, string text)
        {
            TokenType = token.Type;
            Text = text;
            Style = DetailLevel.None;
        }

        internal ExportToken WithText(string text)
        {
            return new ExportToken(TokenType, text) { Style = Style, startMarkers = startMarkers, endMarkers = endMarkers };
        }

        public void AddMarker(Folding.FoldingDescriptor folding, bool isStart)
        {
            if (isStart)
                (startMarkers ?? (startMarkers = new List<Folding.FoldingDescriptor>())).Add(folding);
            else
                (this.endMarkers ?? (this.endMarkers = new List<Folding.FoldingDescriptor>())).Add(folding);
        }

        /// <summary>
        /// Start markers carry their label, with code InvalidArgument if collapsed and None
        /// otherwise; each end marker writes NotFound, and Unknown closes the token's marker
        /// records.
        /// </summary>
        internal void WriteMarkers(TokenWriter writer)
        {
            foreach (Folding.FoldingDescriptor marker in Dravidor.Core.Tools.DataExtensions.EnsureNotNull(startMarkers))
            {
                if (marker.IsCollapsed)
                    writer.WriteMarker(ErrorCode.InvalidArgument, marker.Label);
                else
                    writer.WriteMarker(ErrorCode.None, marker.Label);
            }

            foreach (Folding.FoldingDescriptor marker in Dravidor.Core.Tools.DataExtensions.EnsureNotNull(endMarkers))
                writer.WriteMarker(ErrorCode.NotFound);
            writer.WriteMarker(ErrorCode.Unknown);
        }
    }
}
