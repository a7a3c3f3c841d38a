using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>
    /// The text of a document as a list of lines. Edits keep the line objects of the lines they do
    /// not touch, so whatever is attached to those lines stays with them.
    /// </summary>
    public class TextDocument
    {
        private readonly List<TextLine> _Lines = new List<TextLine>();

        public TextDocument(object owner)
        {
            Owner = owner;
            _Lines.Add(CreateLine(""));
        }

        /// <summary>A new line of the text; a document whose lines tell more gives its own kind of line.</summary>
        protected virtual TextLine CreateLine(string text) => new TextLine(0, text);

        /// <summary>The object the document belongs to, if any.</summary>
        public object Owner { get; }

        public IReadOnlyList<TextLine> Lines => _Lines;

        public int LineCount => _Lines.Count;

        /// <summary>Grows by one with every change of the text.</summary>
        public int Generation { get; private set; }

        /// <summary>The line break that GetText puts between lines: "\n" or "\r\n".</summary>
        public string LineEnding { get; private set; } = "\n";

        public event EventHandler<TextDocumentChangedEventArgs> Changed;

        public TextLine GetLine(int index) => _Lines[Math.Max(0, Math.Min(index, _Lines.Count - 1))];

        /// <summary>
        /// The nearest position that exists in the text: a line past the end means the last line,
        /// an offset past the end of its line means the end of that line.
        /// </summary>
        public SourceCoordinates Clamp(SourceCoordinates position)
        {
            int line = Math.Max(0, Math.Min(position.Line, _Lines.Count - 1));
            int offset = Math.Max(0, Math.Min(position.CharOffset, _Lines[line].Text.Length));
            return new SourceCoordinates(line, offset);
        }

        /// <summary>
        /// Applies the edits one after the other, each to the text the ones before it left. A
        /// range is first clamped to the text, so a range at int.MaxValue appends at the end.
        /// </summary>
        public void ApplyEdits(object source, IEnumerable<TextEdit> edits)
        {
            int firstChanged = int.MaxValue;
            bool changed = false;
            foreach (var edit in edits ?? Enumerable.Empty<TextEdit>())
            {
                if (edit == null || !edit.Range.IsValid)
                    continue;
                // Text that comes into an empty document decides the line ending it is saved with.
                if (IsEmpty() && edit.NewText.Contains("\r\n"))
                    LineEnding = "\r\n";
                var range = edit.Range.OrderAscending();
                var start = Clamp(range.InclusiveStart);
                var end = Clamp(range.ExclusiveEnd);
                string head = _Lines[start.Line].Text.Substring(0, start.CharOffset);
                string tail = _Lines[end.Line].Text.Substring(end.CharOffset);
                var newLines = SplitLines(edit.NewText);
                if (newLines.Length == 1 && start.Line == end.Line && edit.NewText.Length == 0 && start.CharOffset == end.CharOffset)
                    continue;

                newLines[0] = head + newLines[0];
                newLines[newLines.Length - 1] += tail;

                // The first line object stays (its text changes); the others of the range go and
                // new ones come in.
                _Lines[start.Line].Text = newLines[0];
                _Lines.RemoveRange(start.Line + 1, end.Line - start.Line);
                _Lines.InsertRange(start.Line + 1, newLines.Skip(1).Select(CreateLine));
                firstChanged = Math.Min(firstChanged, start.Line);
                changed = true;
            }

            if (!changed)
                return;
            for (int i = firstChanged; i < _Lines.Count; i++)
                _Lines[i].Index = i;
            Generation++;
            Changed?.Invoke(this, new TextDocumentChangedEventArgs(source, firstChanged));
        }

        public void InsertText(SourceCoordinates position, string text)
            => ApplyEdits(null, new[] { new TextEdit(SourceRange.MakeEmpty(position), text) });

        public string GetText() => string.Join(LineEnding, _Lines.Select(l => l.Text));

        /// <summary>The text of a range (clamped to the text), its lines joined with the document's line ending.</summary>
        public string GetText(SourceRange range)
        {
            range = range.OrderAscending();
            var start = Clamp(range.InclusiveStart);
            var end = Clamp(range.ExclusiveEnd);
            if (start.Line == end.Line)
                return _Lines[start.Line].Text.Substring(start.CharOffset, end.CharOffset - start.CharOffset);
            var lines = new List<string> { _Lines[start.Line].Text.Substring(start.CharOffset) };
            for (int i = start.Line + 1; i < end.Line; i++)
                lines.Add(_Lines[i].Text);
            lines.Add(_Lines[end.Line].Text.Substring(0, end.CharOffset));
            return string.Join(LineEnding, lines);
        }

        /// <summary>A marker of the text as it is now: RevertToState puts that text back, as one edit.</summary>
        public virtual IUndoStateReference CreateUndoStateReference() => new UndoState(this, GetText());

        private sealed class UndoState : IUndoStateReference
        {
            private readonly TextDocument _Document;
            private readonly string _Text;

            public UndoState(TextDocument document, string text)
            {
                _Document = document;
                _Text = text;
            }

            /// <summary>The text differs from the one kept (edits that were undone by hand do not count).</summary>
            public bool HasEditsSince => _Document.GetText() != _Text;

            public void RevertToState()
            {
                if (_Document.GetText() != _Text)
                    _Document.ApplyEdits(null, new[] { new TextEdit(new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(int.MaxValue, int.MaxValue)), _Text) });
            }
        }

        public string GetTextCopy() => GetText();

        public bool IsEmpty() => _Lines.Count == 1 && _Lines[0].Text.Length == 0;

        /// <summary>The number of digits of the highest line number, and at least 3.</summary>
        public int GetLineNumberBarWidth() => Math.Max(3, _Lines.Count.ToString().Length);

        /// <summary>
        /// Attaches an annotation (a data tag, a diff mark...) to a line; the editors showing the
        /// document lay the line out again.
        /// </summary>
        public void AttachAnnotation(int line, object annotation)
        {
            GetLine(line).AddAnnotation(annotation ?? throw new ArgumentNullException(nameof(annotation)));
            Generation++;
            Changed?.Invoke(this, new TextDocumentChangedEventArgs(null, line));
        }

        /// <summary>Takes the annotations that <paramref name="match"/> picks off a line.</summary>
        public void DetachAnnotations(int line, Predicate<object> match) => GetLine(line).RemoveAnnotations(match);

        /// <summary>
        /// Sets the line break that the text is saved with. The lines themselves don't change, so
        /// only the listeners are told.
        /// </summary>
        public void SetLineEnding(string lineEnding)
        {
            if (lineEnding != "\n" && lineEnding != "\r\n")
                throw new ArgumentException("A line ending is \"\\n\" or \"\\r\\n\"", nameof(lineEnding));
            if (lineEnding == LineEnding)
                return;
            LineEnding = lineEnding;
            Generation++;
            Changed?.Invoke(this, new TextDocumentChangedEventArgs(null, 0));
        }

        /// <summary>
        /// Rewrites the indentation of every line with tabs or with spaces, a tab counting
        /// <paramref name="tabSize"/> columns. Lines whose indentation is already in that style
        /// are left as they are.
        /// </summary>
        public void ConvertIndentation(bool useTabs, int tabSize)
        {
            if (tabSize <= 0)
                tabSize = 4;
            var edits = new List<TextEdit>();
            foreach (var line in _Lines)
            {
                int len = 0, columns = 0;
                while (len < line.Text.Length && (line.Text[len] == ' ' || line.Text[len] == '\t'))
                {
                    columns = line.Text[len] == '\t' ? (columns / tabSize + 1) * tabSize : columns + 1;
                    len++;
                }
                string indent = useTabs
                    ? new string('\t', columns / tabSize) + new string(' ', columns % tabSize)
                    : new string(' ', columns);
                if (indent != line.Text.Substring(0, len))
                    edits.Add(new TextEdit(SourceRange.MakeSingleLine(line.Index, 0, len), indent));
            }
            ApplyEdits(null, edits);
        }

        /// <summary>Whether the lines are indented with tabs (true), spaces (false) or not at all (null).</summary>
        public bool? DetectIndentationWithTabs()
        {
            foreach (var line in _Lines)
            {
                if (line.Text.StartsWith("\t"))
                    return true;
                if (line.Text.StartsWith(" "))
                    return false;
            }
            return null;
        }

        internal static string[] SplitLines(string text)
            => (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    }

    public class TextDocumentChangedEventArgs : EventArgs
    {
        public TextDocumentChangedEventArgs(object source, int firstChangedLine)
        {
            Source = source;
            FirstChangedLine = firstChangedLine;
        }

        /// <summary>What ApplyEdits was given as the source of the edits.</summary>
        public object Source { get; }

        public int FirstChangedLine { get; }
    }
}
