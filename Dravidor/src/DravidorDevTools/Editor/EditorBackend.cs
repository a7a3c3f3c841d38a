using System;
using System.Collections.Generic;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;

namespace DravidorDevTools.Editor
{
    /// <summary>
    /// What a document gets from the language behind it: the tokens that colour its lines, the
    /// extent of a word, and the indentation of a new line.
    /// </summary>
    public interface IEditorBackend
    {
        ITokenizer Tokenizer { get; }

        /// <summary>
        /// A request that the document fills in for each line it tokenizes, or null for a plain
        /// TokenizationRequest.
        /// </summary>
        TokenizationRequest CreateTokenizationRequestTemplate();

        SourceRange GetWordExtents(SourceCoordinates coords, WordSearchFlags flags);

        SmartIndentResult<Replacement> HandleSmartIndentation(SourceCoordinates insertionPoint, string insertedText, EditingParameters editingParameters);
    }

    public interface ITokenizer
    {
        /// <summary>
        /// The coloured spans of one line, or null when the whole line keeps the default colour.
        /// <paramref name="stateStorage"/> is where the tokenizer keeps its state; EditorDocument
        /// tokenizes each line on its own, starting from an empty state.
        /// </summary>
        IEnumerable<TokenSpan> TokenizeLine(TokenizationRequest request, ref TokenizationState stateStorage);
    }

    /// <summary>One line given to a tokenizer: its text and its index in the document.</summary>
    public class TokenizationRequest
    {
        public string TextLine { get; set; } = "";
        public int BlockIndex { get; set; }
    }

    /// <summary>The state of a tokenizer while it works through a line, such as an open comment.</summary>
    public struct TokenizationState
    {
        public object State;
    }

    /// <summary>A run of <paramref name="length"/> characters from <paramref name="start"/> of one token type.</summary>
    public readonly struct TokenSpan
    {
        public readonly TokenType Type;
        public readonly int Start;
        public readonly int Length;
        public readonly string LineText;

        public TokenSpan(TokenType type, int start, int length, string lineText)
        {
            Type = type;
            Start = start;
            Length = length;
            LineText = lineText;
        }

        public int End => Start + Length;

        public override string ToString() => $"{Type}@{Start}+{Length}";
    }

    [Flags]
    public enum WordSearchFlags
    {
        None = 0,
        /// <summary>The word under the mouse pointer, for a tooltip.</summary>
        ForHover = 1,
        /// <summary>The word to select on a double click.</summary>
        ForSelection = 2,
    }

    /// <summary>The indentation a backend gives a new line: an edit to make, or none.</summary>
    public readonly struct SmartIndentResult<T>
    {
        public SmartIndentResult(T edit)
        {
            Edit = edit;
        }

        public T Edit { get; }
    }

    /// <summary>A text to put in place of a range.</summary>
    public class Replacement
    {
        public Replacement(SourceRange range, string text)
        {
            Range = range;
            Text = text;
        }

        public SourceRange Range { get; }
        public string Text { get; }
    }
}
