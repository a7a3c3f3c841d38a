using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;

namespace DravidorDevTools.Editor
{
    /// <summary>The settings a document is edited with.</summary>
    public class DocumentOptions
    {
        public DocumentOptions(EditingParameters editing)
        {
            Editing = editing ?? EditingParameters.Default;
        }

        public EditingParameters Editing { get; }
    }

    /// <summary>Where the editor scrolls a line that the caret is moved to.</summary>
    public enum LineRevealMode
    {
        /// <summary>The view does not move.</summary>
        None,
        /// <summary>The view moves only as far as needed to show the line.</summary>
        Nearest,
        Top,
        Center,
        Bottom,
    }

    /// <summary>
    /// A text document as an editor shows it: the text, whether the user may change it, the
    /// backend that colours it, and the caret and selection.
    /// </summary>
    public class EditorDocument : TextDocument, IDisposable
    {
        private readonly bool _OwnsBackend;
        private readonly Dictionary<TextLine, (int generation, TokenSpan[] tokens)> _TokenCache = new Dictionary<TextLine, (int, TokenSpan[])>();
        private readonly DocumentController _Controller;
        private IEditorBackend _Backend;

        /// <param name="owner">The object the document belongs to (a command node, a project item), or null.</param>
        /// <param name="options">The editing settings, or null for the defaults.</param>
        /// <param name="ownsBackend">Whether disposing the document disposes its backend too.</param>
        /// <param name="undoContext">The context undo steps are recorded in; none is kept here.</param>
        /// <param name="tag">Any object the creator wants to find the document by.</param>
        public EditorDocument(object owner, DocumentOptions options, bool ownsBackend, object undoContext, object tag)
            : base(owner)
        {
            Options = options ?? new DocumentOptions(null);
            _OwnsBackend = ownsBackend;
            Tag = tag;
            _Controller = new DocumentController(this);
        }

        public DocumentOptions Options { get; }

        public object Tag { get; }

        public bool IsReadOnly { get; private set; }

        public IEditorBackend Backend => _Backend;

        /// <summary>Raised when the backend or the read-only state changes.</summary>
        public event EventHandler PresentationChanged;

        public void SetReadOnly(bool readOnly)
        {
            if (IsReadOnly == readOnly)
                return;
            IsReadOnly = readOnly;
            PresentationChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetBackend(IEditorBackend backend)
        {
            _Backend = backend;
            _TokenCache.Clear();
            PresentationChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The text buffer that edits go to.</summary>
        public TextDocument GetBuffer() => this;

        public DocumentController GetController() => _Controller;

        /// <summary>
        /// The coloured spans of a line, from the backend's tokenizer; empty when there is no
        /// tokenizer or it leaves the line in the default colour. Results are kept until the
        /// text changes.
        /// </summary>
        public IReadOnlyList<TokenSpan> GetTokens(TextLine line)
        {
            var tokenizer = _Backend?.Tokenizer;
            if (tokenizer == null || line == null)
                return Array.Empty<TokenSpan>();
            if (_TokenCache.TryGetValue(line, out var cached) && cached.generation == Generation)
                return cached.tokens;

            var request = _Backend.CreateTokenizationRequestTemplate() ?? new TokenizationRequest();
            request.TextLine = line.Text;
            request.BlockIndex = line.Index;
            var state = new TokenizationState();
            var tokens = tokenizer.TokenizeLine(request, ref state)?.Where(t => t.Length > 0 && t.Start < line.Text.Length).ToArray() ?? Array.Empty<TokenSpan>();
            if (_TokenCache.Count > 4096)
                _TokenCache.Clear();
            _TokenCache[line] = (Generation, tokens);
            return tokens;
        }

        public void Dispose()
        {
            if (_OwnsBackend && _Backend is IDisposable disposable)
                disposable.Dispose();
            _Backend = null;
            _TokenCache.Clear();
        }
    }

    /// <summary>The caret and the selection of a document, which the editors showing it follow.</summary>
    public class DocumentController
    {
        private readonly EditorDocument _Document;

        internal DocumentController(EditorDocument document)
        {
            _Document = document;
            _Document.Changed += (s, e) =>
            {
                CaretPosition = _Document.Clamp(CaretPosition);
                if (SelectionAnchor.Valid)
                    SelectionAnchor = _Document.Clamp(SelectionAnchor);
            };
        }

        public SourceCoordinates CaretPosition { get; private set; }

        /// <summary>Where the selection was started: it runs from here to the caret. Invalid when nothing is selected.</summary>
        public SourceCoordinates SelectionAnchor { get; private set; } = SourceCoordinates.Invalid;

        /// <summary>The selected range in text order; invalid when nothing is selected.</summary>
        public SourceRange Selection => SelectionAnchor.Valid && SelectionAnchor != CaretPosition ? new SourceRange(SelectionAnchor, CaretPosition).OrderAscending() : SourceRange.Invalid;

        public event EventHandler<CaretMovedEventArgs> CaretMoved;

        /// <summary>Raised when the selection changed; the argument is the selection before.</summary>
        public event EventHandler<SourceRange> SelectionChanged;

        /// <summary>
        /// Moves the caret; a position past the end of the text goes to the end (so int.MaxValue
        /// as the line means the last line). The editors scroll as <paramref name="reveal"/> asks.
        /// A selection that was started runs on to the new position.
        /// </summary>
        public void SetCaretPosition(SourceCoordinates position, LineRevealMode reveal) => SetSelection(SelectionAnchor, position, reveal);

        /// <summary>
        /// Selects from <paramref name="anchor"/> to <paramref name="caret"/>, where the caret goes
        /// (an invalid caret leaves it where it is); an invalid anchor clears the selection.
        /// </summary>
        public void SetSelection(SourceCoordinates anchor, SourceCoordinates caret, LineRevealMode reveal)
        {
            var old = Selection;
            SelectionAnchor = anchor.Valid ? _Document.Clamp(anchor) : SourceCoordinates.Invalid;
            if (caret.Valid)
            {
                CaretPosition = _Document.Clamp(caret);
                CaretMoved?.Invoke(this, new CaretMovedEventArgs(CaretPosition, reveal));
            }
            if (Selection != old)
                SelectionChanged?.Invoke(this, old);
        }
    }

    public class CaretMovedEventArgs : EventArgs
    {
        public CaretMovedEventArgs(SourceCoordinates position, LineRevealMode reveal)
        {
            Position = position;
            Reveal = reveal;
        }

        public SourceCoordinates Position { get; }
        public LineRevealMode Reveal { get; }
    }
}
