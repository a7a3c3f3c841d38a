using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.LanguageDriver.CSharp;
using DravidorDevTools.Editor.Coordinates;

namespace DravidorDevTools.Parsing
{
    /// <summary>
    /// The lexer of C# text, line by line: keywords, identifiers, numbers, strings and characters,
    /// comments (a block comment goes on to the next lines), preprocessor lines and operators.
    /// Each token's source is the Token of its kind, whose colour the user can set.
    /// </summary>
    public class SimpleParser : ILexer
    {
        /// <summary>A kind of token: the editor looks its colour up by the kind.</summary>
        public class Token : ChunkSource
        {
            public Token(CSharpTokenType tokenType) => TokenType = tokenType;

            public CSharpTokenType TokenType { get; }
            public TokenFlags Flags => TokenType == CSharpTokenType.Identifier ? TokenFlags.Identifier : TokenFlags.None;
            public object RawValueForColorMapping => TokenType;
            public object PresenterCache { get; set; }
        }

        static readonly Token[] Tokens = Enum.GetValues<CSharpTokenType>().Select(t => new Token(t)).ToArray();

        public static Token GetToken(CSharpTokenType type) => Tokens[(int)type];

        /// <summary>The token kinds by name, as saved syntax names them.</summary>
        public static readonly CompileSettings Settings = new TokenKinds();

        static readonly HashSet<string> Keywords = new HashSet<string>(("abstract as base bool break byte case catch char checked class const continue decimal default delegate do double else enum event explicit extern false finally fixed float for foreach goto if implicit in int interface internal is lock long namespace new null object operator out override params private protected public readonly record ref return sbyte sealed short sizeof stackalloc static string struct switch this throw true try typeof uint ulong unchecked unsafe ushort using var virtual void volatile while async await get set init value yield partial where when nameof").Split(' '));

        /// <summary>The state after a line that ends inside a block comment.</summary>
        class InBlockComment : LexerState
        {
            public static readonly InBlockComment Instance = new InBlockComment();

            public bool Matches(LexerState other) => other is InBlockComment;
        }

        public IEnumerable<LexToken> TokenizeLine(LexerLineInput line, ref LexerState state)
        {
            string text = line.Text ?? "";
            var tokens = new List<LexToken>();
            int i = 0;
            if (state is InBlockComment)
                i = EndOfBlockComment(text, 0, 0, tokens, out state);
            while (i < text.Length)
            {
                char c = text[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                {
                    tokens.Add(Make(CSharpTokenType.Comment, start, text.Length, text));
                    break;
                }
                if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    i = EndOfBlockComment(text, i, i + 2, tokens, out state);
                    continue;
                }
                if (c == '#' && text.Substring(0, i).Trim().Length == 0)
                {
                    tokens.Add(Make(CSharpTokenType.Preprocessor, start, text.Length, text));
                    break;
                }
                if (CharClassifier.IsIdentifierStartChar(c) || c == '@' && i + 1 < text.Length && CharClassifier.IsIdentifierStartChar(text[i + 1]))
                {
                    i++;
                    while (i < text.Length && CharClassifier.IsIdentifierChar(text[i]))
                        i++;
                    tokens.Add(Make(Keywords.Contains(text.Substring(start, i - start)) ? CSharpTokenType.Keyword : CSharpTokenType.Identifier, start, i, text));
                    continue;
                }
                if (char.IsDigit(c))
                {
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '.' || text[i] == '_'))
                        i++;
                    tokens.Add(Make(CSharpTokenType.Number, start, i, text));
                    continue;
                }
                if (c == '"' || c == '\'' || (c == '@' || c == '$') && i + 1 < text.Length && text[i + 1] == '"')
                {
                    bool verbatim = c == '@';
                    while (text[i] != '"' && text[i] != '\'')
                        i++;
                    char quote = text[i++];
                    while (i < text.Length && text[i] != quote)
                        i += !verbatim && text[i] == '\\' ? 2 : 1;
                    i = Math.Min(text.Length, i + 1);
                    tokens.Add(Make(CSharpTokenType.String, start, i, text));
                    continue;
                }
                i++;
                tokens.Add(Make(CSharpTokenType.Operator, start, i, text));
            }
            return tokens;
        }

        /// <summary>
        /// Adds the block comment from <paramref name="start"/> (its end is looked for from
        /// <paramref name="searchFrom"/>) and gives where the text after it starts; a comment not
        /// closed on the line leaves the state in it.
        /// </summary>
        static int EndOfBlockComment(string text, int start, int searchFrom, List<LexToken> tokens, out LexerState state)
        {
            int end = text.IndexOf("*/", Math.Min(searchFrom, text.Length), StringComparison.Ordinal);
            state = end < 0 ? InBlockComment.Instance : null;
            end = end < 0 ? text.Length : end + 2;
            tokens.Add(Make(CSharpTokenType.Comment, start, end, text));
            return end;
        }

        static LexToken Make(CSharpTokenType type, int start, int end, string text) => new LexToken(GetToken(type), start, end, text);

        class TokenKinds : CompileSettings
        {
            public override string GetTokenSourceName() => typeof(CSharpTokenType).FullName;

            public override ChunkSource FindTokenKind(string name) => Enum.TryParse<CSharpTokenType>(name, out var type) ? GetToken(type) : null;
        }
    }
}
