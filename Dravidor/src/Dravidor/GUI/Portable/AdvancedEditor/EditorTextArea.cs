using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia.Utilities;
using Dravidor.GUI.Portable.Abstractions;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;

// The text area of the editor (see AdvancedEditorPresenter.cs), with its layers.
namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>
    /// The part of the editor that shows the text. Its layers, from the bottom: highlights below
    /// the selection, the selection, the text itself, static overlays, then the interactive
    /// controls that line elements embed.
    /// </summary>
    internal sealed class EditorTextArea : PortableSimpleControlWithChildren
    {
        private readonly AdvancedEditorPresenter _Editor;
        private readonly TextLayer _Text;
        private readonly Dictionary<TextLine, (int generation, TextLayout layout)> _Layouts = new Dictionary<TextLine, (int, TextLayout)>();
        private readonly Dictionary<Color, IBrush> _Brushes = new Dictionary<Color, IBrush>();
        private List<(TextLine line, double top)> _Visible = new List<(TextLine, double)>();
        private bool _Dragging;
        private Point _DragPoint;
        private DispatcherTimer _AutoScrollTimer;

        public readonly PresenterVisualHost BelowSelectionLayer = new PresenterVisualHost();
        /// <summary>The debugger's current-line and breakpoint highlights, above the below-selection layer and under the selection.</summary>
        public readonly PresenterVisualHost DebuggerHighlightsLayer = new PresenterVisualHost();
        public readonly PresenterVisualHost SelectionLayer = new PresenterVisualHost();
        public readonly PresenterVisualHost StaticOverlayLayer = new PresenterVisualHost();
        public readonly EmbeddedControlHost InteractiveLayer = new EmbeddedControlHost();

        public EditorTextArea(AdvancedEditorPresenter editor)
        {
            _Editor = editor;
            _Text = new TextLayer(this);
            ClipToBounds = true;
            Cursor = new Cursor(StandardCursorType.Ibeam);
            Children.Add(BelowSelectionLayer);
            Children.Add(DebuggerHighlightsLayer);
            Children.Add(SelectionLayer);
            Children.Add(_Text);
            Children.Add(StaticOverlayLayer);
            Children.Add(InteractiveLayer);
        }

        internal IEnumerable<ILayerHost> Layers
        {
            get
            {
                yield return BelowSelectionLayer;
                yield return DebuggerHighlightsLayer;
                yield return SelectionLayer;
                yield return StaticOverlayLayer;
                yield return InteractiveLayer;
            }
        }

        public void SetVisibleLines(List<(TextLine line, double top)> lines)
        {
            _Visible = lines;
            _Text.InvalidateVisual();
        }

        public void ClearCaches()
        {
            _Layouts.Clear();
            _Brushes.Clear();
            _Text.InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            _Text.Measure(availableSize);
            InteractiveLayer.Measure(availableSize);
            return default;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _Text.Arrange(new Rect(finalSize));
            InteractiveLayer.Arrange(new Rect(finalSize));
            return finalSize;
        }

        /// <summary>Fills the area with transparency, so that the pointer finds it between the lines' elements.</summary>
        protected override void OnRender(DrawingContext context) => context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));

        /// <summary>The text of a line laid out in the editor's font, coloured by the document's tokens.</summary>
        public TextLayout GetLayout(TextLine line)
        {
            var doc = _Editor.Document;
            int generation = doc?.Generation ?? 0;
            if (_Layouts.TryGetValue(line, out var cached) && cached.generation == generation)
                return cached.layout;

            var typeface = new Typeface(_Editor.FontFamily, _Editor.FontStyle, _Editor.FontWeight, _Editor.FontStretch);
            var overrides = new List<ValueSpan<TextRunProperties>>();
            int end = 0;
            var colors = _Editor.TokenColors;
            if (doc != null && colors != null)
            {
                foreach (var token in doc.GetTokens(line).OrderBy(t => t.Start))
                {
                    // Overlapping spans keep the first; spans reaching past the text are cut.
                    int start = Math.Max(token.Start, end);
                    int stop = Math.Min(token.End, line.Text.Length);
                    if (stop <= start)
                        continue;
                    var color = colors.GetTokenColor(token.Type?.Group);
                    if (color == null)
                        continue;
                    overrides.Add(new ValueSpan<TextRunProperties>(start, stop - start,
                        new GenericTextRunProperties(typeface, _Editor.FontSize, foregroundBrush: BrushFor(color.Value))));
                    end = stop;
                }
            }

            var layout = new TextLayout(line.Text, typeface, _Editor.FontSize, _Editor.Foreground,
                Avalonia.Media.TextAlignment.Left, TextWrapping.NoWrap, TextTrimming.None, null, FlowDirection.LeftToRight,
                double.PositiveInfinity, double.PositiveInfinity, Math.Max(1, _Editor.GlyphFactory.LineHeight), 0, 0,
                overrides.Count == 0 ? null : overrides);
            if (_Layouts.Count > 4096)
                _Layouts.Clear();
            _Layouts[line] = (generation, layout);
            return layout;
        }

        private IBrush BrushFor(Color color)
        {
            if (!_Brushes.TryGetValue(color, out var brush))
                _Brushes[color] = brush = new SolidColorBrush(color);
            return brush;
        }

        /// <summary>The pixel offset of a character in a laid-out line; past the end gives the end of the text.</summary>
        internal static double XOf(TextLayout layout, int length, int offset)
        {
            if (offset <= 0)
                return 0;
            if (offset >= length)
                return layout.WidthIncludingTrailingWhitespace;
            return layout.HitTestTextPosition(offset).X;
        }

        /// <summary>Where the caret is drawn for a position, in the text area's coordinates (empty when the line is not visible).</summary>
        public Rect GetCaretRect(SourceCoordinates position)
        {
            foreach (var (line, top) in _Visible)
            {
                if (line.Index != position.Line)
                    continue;
                double x = XOf(GetLayout(line), line.Text.Length, position.CharOffset) - HorizontalOffset;
                return new Rect(x, top, 1, Math.Max(1, _Editor.GlyphFactory.LineHeight));
            }
            return default;
        }

        private double HorizontalOffset => _Editor.HorizontalScrollOffset;

        /// <summary>Draws the text again (the caret moved, the focus changed).</summary>
        public void InvalidateText() => _Text.InvalidateVisual();

        /// <summary>The text position under a point of the text area; null when no line is there.</summary>
        public SourceCoordinates? HitTest(Point point)
        {
            int lineHeight = Math.Max(1, _Editor.GlyphFactory.LineHeight);
            (TextLine line, double top)? hit = null;
            foreach (var entry in _Visible)
            {
                if (point.Y >= entry.top - 0.5 && point.Y < entry.top + lineHeight)
                    hit = entry;
            }
            if (hit == null && _Visible.Count > 0 && point.Y >= _Visible[_Visible.Count - 1].top)
                hit = _Visible[_Visible.Count - 1];
            if (hit == null)
                return null;
            var layout = GetLayout(hit.Value.line);
            var result = layout.HitTestPoint(new Point(point.X + HorizontalOffset, lineHeight / 2.0));
            int offset = Math.Max(0, Math.Min(result.TextPosition, hit.Value.line.Text.Length));
            return new SourceCoordinates(hit.Value.line.Index, offset);
        }

        /// <summary>
        /// A press puts the caret there (Shift: extends the selection to there) and starts a drag
        /// that selects; a double click selects the word there.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            var doc = _Editor.Document;
            _Editor.Focus();
            if (doc == null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;
            var position = HitTest(e.GetPosition(this));
            if (position != null)
            {
                if (e.ClickCount == 2)
                    SelectWord(doc, position.Value);
                else
                {
                    MoveCaret(position.Value, (e.KeyModifiers & KeyModifiers.Shift) != 0);
                    _Dragging = true;
                    e.Pointer.Capture(this);
                }
            }
            e.Handled = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (!_Dragging)
                return;
            _DragPoint = e.GetPosition(this);
            // Above or below the text, the view scrolls on a timer, the faster the farther out.
            int lineHeight = Math.Max(1, _Editor.GlyphFactory.LineHeight);
            AutoScrollDelta = _DragPoint.Y < 0 ? -1 + (int)(_DragPoint.Y / lineHeight)
                : _DragPoint.Y > Bounds.Height ? 1 + (int)((_DragPoint.Y - Bounds.Height) / lineHeight) : 0;
            if (AutoScrollDelta != 0 && _AutoScrollTimer == null)
            {
                _AutoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(10, _Editor.PortableTheme.AutoScrollInterval)) };
                _AutoScrollTimer.Tick += AutoScrollTimer_Tick;
                _AutoScrollTimer.Start();
            }
            else if (AutoScrollDelta == 0)
                StopAutoScroll();
            DragTo(_DragPoint);
        }

        private void AutoScrollTimer_Tick(object sender, EventArgs e)
        {
            _Editor.ScrollToLine(_Editor.FirstVisibleLine + AutoScrollDelta);
            _Editor.UpdateLayout();
            DragTo(_DragPoint);
        }

        /// <summary>Extends the selection to the text under the point, or to the first or last visible line when the point is above or below them.</summary>
        private void DragTo(Point point)
        {
            if (_Visible.Count == 0 || _Editor.Document == null)
                return;
            var position = HitTest(new Point(point.X, Math.Max(point.Y, _Visible[0].top)));
            if (position != null)
                MoveCaret(position.Value, true);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_Dragging)
                e.Pointer.Capture(null);
            EndDrag();
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            EndDrag();
        }

        private void EndDrag()
        {
            _Dragging = false;
            StopAutoScroll();
        }

        private void StopAutoScroll()
        {
            AutoScrollDelta = 0;
            _AutoScrollTimer?.Stop();
            _AutoScrollTimer = null;
        }

        /// <summary>Lines the view scrolls by on each tick while a drag is above (negative) or below the text; 0 when not scrolling.</summary>
        public int AutoScrollDelta { get; private set; }

        /// <summary>Selects the word at a position: the extent the document's backend gives, else the run of letters, digits and underscores there.</summary>
        private void SelectWord(EditorDocument doc, SourceCoordinates at)
        {
            var range = doc.Backend?.GetWordExtents(at, WordSearchFlags.ForSelection) ?? SourceRange.Invalid;
            if (!range.IsValid)
            {
                string text = doc.GetLine(at.Line).Text;
                int start = at.CharOffset, end = at.CharOffset;
                while (start > 0 && IsWordChar(text[start - 1]))
                    start--;
                while (end < text.Length && IsWordChar(text[end]))
                    end++;
                range = SourceRange.MakeSingleLine(at.Line, start, end);
            }
            doc.GetController().SetSelection(range.InclusiveStart, range.ExclusiveEnd, LineRevealMode.Nearest);

            static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
        }

        /// <summary>Moves the caret; <paramref name="extend"/> selects from where the selection started (or from the caret) to there, else the selection is cleared.</summary>
        private void MoveCaret(SourceCoordinates target, bool extend)
        {
            var controller = _Editor.Document.GetController();
            var anchor = !extend ? SourceCoordinates.Invalid : controller.SelectionAnchor.Valid ? controller.SelectionAnchor : controller.CaretPosition;
            controller.SetSelection(anchor, target, LineRevealMode.Nearest);
        }

        /// <summary>Types text at the caret, in place of the selection; false when the editor is read-only or there is no text.</summary>
        public bool TypeText(string text)
        {
            var doc = _Editor.Document;
            if (doc == null || !_Editor.IsEditable || text == null)
                return false;
            var controller = doc.GetController();
            var selection = controller.Selection;
            var at = selection.IsValid ? selection.InclusiveStart : controller.CaretPosition;
            doc.ApplyEdits(_Editor, new[] { new TextEdit(selection.IsValid ? selection : SourceRange.MakeEmpty(at), text) });
            var lines = TextDocument.SplitLines(text);
            var after = lines.Length == 1
                ? new SourceCoordinates(at.Line, at.CharOffset + text.Length)
                : new SourceCoordinates(at.Line + lines.Length - 1, lines[lines.Length - 1].Length);
            controller.SetSelection(SourceCoordinates.Invalid, after, LineRevealMode.Nearest);
            return true;
        }

        /// <summary>Puts the selected text on the clipboard, and with <paramref name="cut"/> removes it from an editable document; false when nothing is selected.</summary>
        public bool CopySelection(bool cut)
        {
            var doc = _Editor.Document;
            var selection = doc?.GetController().Selection ?? SourceRange.Invalid;
            if (!selection.IsValid)
                return false;
            ControlClipboard.TrySetText(this, doc.GetText(selection));
            if (cut)
                TypeText("");
            return true;
        }

        /// <summary>Caret movement (in any editor; with Shift it extends the selection) and the editing keys (in an editable one).</summary>
        public bool HandleKey(Key key, KeyModifiers modifiers)
        {
            var doc = _Editor.Document;
            if (doc == null)
                return false;
            var controller = doc.GetController();
            var caret = controller.CaretPosition;
            string lineText = doc.GetLine(caret.Line).Text;
            int page = Math.Max(1, _Editor.VisibleLineCount - 1);
            bool extend = (modifiers & KeyModifiers.Shift) != 0;
            switch (key)
            {
                case Key.Left:
                    MoveCaret(caret.CharOffset > 0 ? caret.WithCharOffset(caret.CharOffset - 1)
                        : caret.Line > 0 ? new SourceCoordinates(caret.Line - 1, int.MaxValue) : caret, extend);
                    return true;
                case Key.Right:
                    MoveCaret(caret.CharOffset < lineText.Length ? caret.WithCharOffset(caret.CharOffset + 1)
                        : caret.Line < doc.LineCount - 1 ? new SourceCoordinates(caret.Line + 1, 0) : caret, extend);
                    return true;
                case Key.Up:
                    MoveCaret(new SourceCoordinates(Math.Max(0, caret.Line - 1), caret.CharOffset), extend);
                    return true;
                case Key.Down:
                    MoveCaret(new SourceCoordinates(caret.Line + 1, caret.CharOffset), extend);
                    return true;
                case Key.PageUp:
                    MoveCaret(new SourceCoordinates(Math.Max(0, caret.Line - page), caret.CharOffset), extend);
                    return true;
                case Key.PageDown:
                    MoveCaret(new SourceCoordinates(caret.Line + page, caret.CharOffset), extend);
                    return true;
                case Key.Home:
                    MoveCaret((modifiers & KeyModifiers.Control) != 0 ? new SourceCoordinates(0, 0) : caret.WithCharOffset(0), extend);
                    return true;
                case Key.End:
                    MoveCaret((modifiers & KeyModifiers.Control) != 0 ? new SourceCoordinates(int.MaxValue, int.MaxValue) : caret.WithCharOffset(int.MaxValue), extend);
                    return true;
            }

            if (!_Editor.IsEditable)
                return false;
            switch (key)
            {
                case Key.Enter:
                    return TypeText("\n");
                case Key.Tab:
                    var indentation = doc.Options.Editing.Indentation;
                    return TypeText(indentation.UseTabs ? "\t" : new string(' ', Math.Max(1, indentation.IndentSize)));
                case Key.Back when controller.Selection.IsValid:
                case Key.Delete when controller.Selection.IsValid:
                    return TypeText("");
                case Key.Back:
                    if (caret.CharOffset == 0 && caret.Line == 0)
                        return true;
                    var from = caret.CharOffset > 0 ? caret.WithCharOffset(caret.CharOffset - 1) : doc.Clamp(new SourceCoordinates(caret.Line - 1, int.MaxValue));
                    doc.ApplyEdits(_Editor, new[] { new TextEdit(new SourceRange(from, caret), "") });
                    controller.SetCaretPosition(from, LineRevealMode.Nearest);
                    return true;
                case Key.Delete:
                    var to = caret.CharOffset < lineText.Length ? caret.WithCharOffset(caret.CharOffset + 1) : new SourceCoordinates(caret.Line + 1, 0);
                    if (caret.Line < doc.LineCount - 1 || caret.CharOffset < lineText.Length)
                        doc.ApplyEdits(_Editor, new[] { new TextEdit(new SourceRange(caret, to), "") });
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Draws the text of the visible lines and, while the editor has the focus and can be
        /// edited, the caret (unless hidden) and, when asked for, a frame around the caret's line.
        /// </summary>
        private sealed class TextLayer : Control
        {
            private readonly EditorTextArea _Area;

            public TextLayer(EditorTextArea area)
            {
                _Area = area;
                IsHitTestVisible = false;
            }

            public override void Render(DrawingContext context)
            {
                double offset = _Area.HorizontalOffset;
                foreach (var (line, top) in _Area._Visible)
                    _Area.GetLayout(line).Draw(context, new Point(-offset, top));

                var editor = _Area._Editor;
                var doc = editor.Document;
                if (doc != null && editor.IsFocused && editor.IsEditable)
                {
                    var rect = _Area.GetCaretRect(doc.GetController().CaretPosition);
                    if (rect.Height > 0 && editor.HighlightEditedLine)
                        context.DrawRectangle(null, new Pen(editor.PortableTheme.EditedLineBorder), new Rect(0.5, rect.Y + 0.5, Math.Max(0, Bounds.Width - 1), rect.Height - 1));
                    if (rect.Height > 0 && !editor.HideCaret)
                        context.FillRectangle(editor.Foreground ?? Brushes.Black, rect);
                }
            }
        }
    }
}
