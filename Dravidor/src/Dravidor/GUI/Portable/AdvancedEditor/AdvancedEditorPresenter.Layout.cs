using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;

// The layout of the editor's visible lines (see AdvancedEditorPresenter.cs) and of the elements
// that editor bars and element sources give for them.
namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public partial class AdvancedEditorPresenter
    {
        /// <summary>An element source: a bar's layout (drawn on the bar) or a custom source (drawn on the text area).</summary>
        private sealed class SourceEntry
        {
            public object Key;
            public ILayoutPassSource Source;
            public Control Host;
            public ElementLayer DefaultLayer;
            public bool IsTextArea;
        }

        private readonly Dictionary<(object, TextLine), ILayoutPresenter> _PreviousElements = new Dictionary<(object, TextLine), ILayoutPresenter>();
        private readonly Dictionary<ILayoutPresenter, InlineElement> _Placed = new Dictionary<ILayoutPresenter, InlineElement>();
        private ViewState _ViewStateCache;
        private int _LayoutGeneration;
        private double _MaxLineWidth;

        private ViewState CurrentViewState => _ViewStateCache ??= new ViewState(this);

        private IEnumerable<IEditorAdornment> BarsOn(PortableDirection edge) => _Bars.Where(b => b.Edge == edge && b.Control.IsVisible);

        protected override Size MeasureOverride(Size availableSize)
        {
            int lineHeight = Math.Max(1, GlyphFactory.LineHeight);
            var doc = Document;
            int lineCount = doc?.LineCount ?? 1;
            double width = double.IsInfinity(availableSize.Width) ? 10000 : availableSize.Width;
            double contentHeight = lineCount * lineHeight;

            double fixedHeight = 0;
            if (_Tray != null)
            {
                _Tray.Measure(new Size(width, double.PositiveInfinity));
                if (_Tray.IsVisible)
                    fixedHeight += _Tray.DesiredSize.Height;
            }
            foreach (var bar in BarsOn(PortableDirection.Top).Concat(BarsOn(PortableDirection.Bottom)))
            {
                bar.Control.Measure(new Size(width, double.PositiveInfinity));
                fixedHeight += bar.Control.DesiredSize.Height;
            }

            var padding = Padding;
            fixedHeight += padding.Top + padding.Bottom;
            double textHeight = double.IsInfinity(availableSize.Height) ? contentHeight : Math.Max(0, availableSize.Height - fixedHeight);
            double fixedWidth = 0;
            foreach (var bar in BarsOn(PortableDirection.Left).Concat(BarsOn(PortableDirection.Right)))
            {
                bar.Control.Measure(new Size(width, textHeight));
                fixedWidth += bar.Control.DesiredSize.Width;
            }
            if (_VerticalBar != null && _VerticalBar.IsVisible)
            {
                _VerticalBar.Measure(new Size(ScrollBarThickness, textHeight));
                fixedWidth += ScrollBarThickness;
            }
            fixedWidth += padding.Left + padding.Right;
            _TextArea.Measure(new Size(Math.Max(0, width - fixedWidth), textHeight));

            double desiredWidth = fixedWidth;
            if (!MinimizeWidth && doc != null)
            {
                // The widest of the first lines: enough to size a short text, and cheap for a long one.
                foreach (var line in doc.Lines.Take(2000))
                    _MaxLineWidth = Math.Max(_MaxLineWidth, _TextArea.GetLayout(line).WidthIncludingTrailingWhitespace);
                desiredWidth += _MaxLineWidth + 2;
            }

            double desiredHeight = contentHeight + fixedHeight;
            if (!double.IsInfinity(availableSize.Height))
                desiredHeight = Math.Min(desiredHeight, availableSize.Height);
            if (!double.IsInfinity(availableSize.Width))
                desiredWidth = Math.Min(desiredWidth, availableSize.Width);
            return new Size(desiredWidth, desiredHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double top = 0, bottom = finalSize.Height, left = 0, right = finalSize.Width;
            if (_Tray != null && _Tray.IsVisible)
            {
                double h = _Tray.DesiredSize.Height;
                _Tray.Arrange(new Rect(0, bottom - h, finalSize.Width, h));
                bottom -= h;
            }
            foreach (var bar in BarsOn(PortableDirection.Top))
            {
                double h = bar.Control.DesiredSize.Height;
                bar.Control.Arrange(new Rect(0, top, finalSize.Width, h));
                top += h;
            }
            foreach (var bar in BarsOn(PortableDirection.Bottom))
            {
                double h = bar.Control.DesiredSize.Height;
                bar.Control.Arrange(new Rect(0, bottom - h, finalSize.Width, h));
                bottom -= h;
            }
            double height = Math.Max(0, bottom - top);
            if (_VerticalBar != null && _VerticalBar.IsVisible)
            {
                _VerticalBar.Arrange(new Rect(right - ScrollBarThickness, top, ScrollBarThickness, height));
                right -= ScrollBarThickness;
            }
            foreach (var bar in BarsOn(PortableDirection.Right))
            {
                double w = bar.Control.DesiredSize.Width;
                bar.Control.Arrange(new Rect(right - w, top, w, height));
                right -= w;
            }
            foreach (var bar in BarsOn(PortableDirection.Left))
            {
                double w = bar.Control.DesiredSize.Width;
                bar.Control.Arrange(new Rect(left, top, w, height));
                left += w;
            }
            var padding = Padding;
            _TextArea.Arrange(new Rect(left + padding.Left, top + padding.Top, Math.Max(0, right - left - padding.Left - padding.Right), Math.Max(0, height - padding.Top - padding.Bottom)));

            if (_FirstLine > MaxFirstLine)
                _FirstLine = MaxFirstLine;
            RunLineLayout();
            UpdateScrollBars();
            return finalSize;
        }

        private void UpdateScrollBars()
        {
            int lineHeight = Math.Max(1, GlyphFactory.LineHeight);
            if (_VerticalBar != null)
            {
                _VerticalBar.ViewportSize = Math.Max(1, Math.Floor(_TextArea.Bounds.Height / lineHeight));
                _VerticalBar.MaxValue = MaxFirstLine;
                _VerticalBar.Value = _FirstLine;
                // Hiding or showing the bar changes the width of the text, so the editor is measured again.
                bool show = !AutoHideVScrollBar || (Document?.LineCount ?? 1) > FullyVisibleLineCount;
                if (_VerticalBar.IsVisible != show)
                {
                    _VerticalBar.IsVisible = show;
                    InvalidateMeasure();
                }
            }
            if (_Tray != null)
            {
                var bar = ((IScrollBarAdornment)_Tray).ScrollBar;
                double textWidth = _TextArea.Bounds.Width;
                double max = Math.Max(0, Math.Ceiling(_MaxLineWidth - textWidth + 2));
                if (_HorizontalOffset > max)
                    _HorizontalOffset = max;
                bar.ViewportSize = textWidth;
                bar.MaxValue = max;
                bar.Value = _HorizontalOffset;
                // The tray shows when the text is wider than the view, or when the user may edit
                // (for the caret position, the line ending and the indentation); with auto-hiding,
                // only in the first case; never when hidden.
                ((IScrollBarAdornment)_Tray).ShouldShow = !HideHorizontalScrollBar && (max > 0 || (IsEditable && !AutoHideHScrollBar));
            }
        }

        /// <summary>
        /// Lays out the visible lines: every element source gets a layout pass; the measure-phase
        /// passes give each line its elements first (elements of kind Line and Block take a band
        /// above the line's text), then the other passes in the order of their phase, which see
        /// the line's final geometry. Elements are put on their layers, and what a layer held from
        /// an earlier layout and did not get again is dropped. Then the bars that listen are told
        /// which lines were laid out, and where.
        /// </summary>
        private void RunLineLayout()
        {
            var doc = Document;
            int generation = ++_LayoutGeneration;
            int lineHeight = Math.Max(1, GlyphFactory.LineHeight);
            double textWidth = _TextArea.Bounds.Width;
            double textHeight = _TextArea.Bounds.Height;

            var entries = new List<SourceEntry>();
            foreach (var bar in _Bars)
                if (bar is IEditorLineItem item && bar.Control.IsVisible)
                    entries.Add(new SourceEntry { Key = bar, Source = item.Layout, Host = bar.Control, DefaultLayer = item.Layer });
            foreach (var source in _CustomSources)
                entries.Add(new SourceEntry { Key = source, Source = source, Host = _TextArea, IsTextArea = true });

            var state = CurrentViewState;
            var passes = new List<(SourceEntry entry, ILayoutPass pass)>();
            foreach (var entry in entries)
            {
                var pass = entry.Source.BeginLayoutPass(state);
                if (pass != null)
                    passes.Add((entry, pass));
            }

            var visible = new List<(TextLine line, double top)>();
            var rendered = new List<ILineSegment>();
            var newPrevious = new Dictionary<(object, TextLine), ILayoutPresenter>();
            try
            {
                double y = 0;
                for (int i = _FirstLine; doc != null && i < doc.LineCount && y < textHeight; i++)
                {
                    var line = doc.Lines[i];
                    var layout = _TextArea.GetLayout(line);
                    _MaxLineWidth = Math.Max(_MaxLineWidth, layout.WidthIncludingTrailingWhitespace);
                    var ctx = new LineContext(this, line, layout, lineHeight, Math.Max(textWidth + _HorizontalOffset, layout.WidthIncludingTrailingWhitespace));
                    var elements = new List<(SourceEntry entry, ILayoutPresenter element, Size size)>();

                    double band = 0;
                    foreach (var (entry, pass) in passes.Where(p => p.pass.Pass == LayoutPassPhase.Measure))
                    {
                        var element = CreateElement(entry, pass, ctx, line);
                        if (element == null)
                            continue;
                        var size = element.Measure(new Size(entry.IsTextArea ? ctx.Width : entry.Host.Bounds.Width, double.PositiveInfinity));
                        if (element.LayoutKind == PresenterKind.Line || element.LayoutKind == PresenterKind.Block)
                            band += size.Height;
                        elements.Add((entry, element, size));
                    }
                    ctx.SetBand(band);

                    foreach (var (entry, pass) in passes.Where(p => p.pass.Pass != LayoutPassPhase.Measure).OrderBy(p => p.pass.Pass))
                    {
                        var element = CreateElement(entry, pass, ctx, line);
                        if (element == null)
                            continue;
                        var size = element.Measure(new Size(entry.IsTextArea ? ctx.Width : entry.Host.Bounds.Width, ctx.EntireAreaRelativeToLine.Height));
                        elements.Add((entry, element, size));
                    }

                    double bandTop = y;
                    foreach (var (entry, element, size) in elements)
                    {
                        double x = entry.IsTextArea ? -_HorizontalOffset : 0;
                        double w = entry.IsTextArea ? ctx.Width : entry.Host.Bounds.Width;
                        Rect slot;
                        if (element.LayoutKind == PresenterKind.Line || element.LayoutKind == PresenterKind.Block)
                        {
                            slot = new Rect(x, bandTop, w, size.Height);
                            bandTop += size.Height;
                        }
                        else
                            slot = new Rect(x, y, w, ctx.EntireAreaRelativeToLine.Height);
                        Place(entry, element, ctx, new LayoutSlot(slot), generation);
                        newPrevious[(entry.Key, line)] = element;
                    }
                    foreach (var (_, element, _) in elements)
                        (element as ILayoutAdjuster)?.PerformFinalAdjustments(ctx);

                    visible.Add((line, y + band));
                    rendered.Add(new LineSegment(line, ctx.InlineAreaRelativeToLine.Translate(new Vector(-_HorizontalOffset, y))));
                    y += ctx.EntireAreaRelativeToLine.Height;
                }
            }
            finally
            {
                foreach (var (_, pass) in passes)
                    pass.Dispose();
            }

            _PreviousElements.Clear();
            foreach (var kv in newPrevious)
                _PreviousElements[kv.Key] = kv.Value;

            foreach (var host in AllLayers())
                host.SetGeneration(generation);
            _TextArea.SetVisibleLines(visible);

            var result = new LayoutPassResult(doc, rendered.ToArray());
            foreach (var listener in _Bars.OfType<ILayoutPassListener>().ToArray())
                listener.OnLayoutPassCompleted(result);
        }

        private sealed class LayoutPassResult : ILayoutPassResult
        {
            public LayoutPassResult(TextDocument document, ILineSegment[] renderedLines)
            {
                Document = document;
                RenderedLines = renderedLines;
            }

            public TextDocument Document { get; }
            public ILineSegment[] RenderedLines { get; }
        }

        private sealed class LineSegment : ILineSegment
        {
            public LineSegment(TextLine line, Rect inlineRectangle)
            {
                Line = line;
                InlineRectangleRelativeToTextArea = inlineRectangle;
            }

            public TextLine Line { get; }
            public Rect InlineRectangleRelativeToTextArea { get; }
        }

        private ILayoutPresenter CreateElement(SourceEntry entry, ILayoutPass pass, LineContext ctx, TextLine line)
        {
            _PreviousElements.TryGetValue((entry.Key, line), out var previous);
            return pass.CreateLineRelatedElement(ctx, previous);
        }

        private void Place(SourceEntry entry, ILayoutPresenter element, LineContext ctx, LayoutSlot slot, int generation)
        {
            if (!_Placed.TryGetValue(element, out var placed))
            {
                placed = new InlineElement(this, element, element.Destination ?? entry.DefaultLayer);
                _Placed[element] = placed;
            }
            placed.LastLayoutGeneration = generation;
            placed.InlineX = (int)slot.ArrangeRect.X;
            placed.InlineWidth = (int)slot.ArrangeRect.Width;
            placed.SubLineIfWrapped = 0;
            placed.EnsureIsAttachedToDestination();
            element.ArrangeOnLayer(ctx, slot);
        }

        private IEnumerable<ILayerHost> AllLayers()
        {
            foreach (var layer in _TextArea.Layers)
                yield return layer;
            foreach (var bar in _Bars)
                if (bar is IEditorLineItem item && item.Layer is ILayerHost host)
                    yield return host;
        }

        /// <summary>Forgets the elements of a source, so that the next layout drops them from their layers.</summary>
        private void DropElementsOf(object key)
        {
            foreach (var k in _PreviousElements.Keys.Where(k => k.Item1 == key).ToArray())
                _PreviousElements.Remove(k);
        }

        /// <summary>The editor's record of an element it placed on a layer.</summary>
        private sealed class InlineElement : IInlineLayoutElement
        {
            private readonly AdvancedEditorPresenter _Editor;
            private readonly ElementLayer _Layer;
            private bool _Attached;

            public InlineElement(AdvancedEditorPresenter editor, ILayoutPresenter presenter, ElementLayer layer)
            {
                _Editor = editor;
                Presenter = presenter;
                _Layer = layer;
            }

            public ILayoutPresenter Presenter { get; }
            public int LastLayoutGeneration { get; set; }
            public bool IsBroken { get; private set; }
            public int InlineX { get; set; }
            public int SubLineIfWrapped { get; set; }
            public int InlineWidth { get; set; }

            public PresenterKind LayoutKind => Presenter.LayoutKind;
            public ElementLayer Destination => _Layer;
            public Size Measure(Size availableSize) => Presenter.Measure(availableSize);

            /// <summary>Hands the element to its layer the first time; a layer that refuses it leaves it broken.</summary>
            public bool EnsureIsAttachedToDestination()
            {
                if (_Attached)
                    return true;
                if (_Layer is ILayerHost host && host.Accepts(this))
                {
                    _Attached = true;
                    IsBroken = false;
                }
                else
                    IsBroken = true;
                return _Attached;
            }

            /// <summary>The layer let go of the element: the editor forgets it.</summary>
            public void DetachFromElement()
            {
                _Attached = false;
                _Editor._Placed.Remove(Presenter);
            }
        }

        /// <summary>What the element sources see of the editor during one layout.</summary>
        private sealed class ViewState : IEditorViewState
        {
            private readonly AdvancedEditorPresenter _Editor;
            private readonly Dictionary<Color, IBrush> _Brushes = new Dictionary<Color, IBrush>();

            public ViewState(AdvancedEditorPresenter editor)
            {
                _Editor = editor;
                View = new EditorView(EditorViewMode.Normal);
            }

            /// <summary>The document's selection, on the document's lines; empty when nothing is selected.</summary>
            public TextRange SelectionRange
            {
                get
                {
                    var doc = _Editor.Document;
                    var selection = doc?.GetController().Selection ?? SourceRange.Invalid;
                    if (!selection.IsValid)
                        return default;
                    return new TextRange
                    {
                        Start = new LinePosition(doc.GetLine(selection.InclusiveStart.Line), selection.InclusiveStart.CharOffset),
                        End = new LinePosition(doc.GetLine(selection.ExclusiveEnd.Line), selection.ExclusiveEnd.CharOffset),
                    };
                }
            }

            public int AutoScrollDelta => _Editor._TextArea.AutoScrollDelta;
            public AdvancedEditorTheme Theme => _Editor.PortableTheme;
            public bool HasLineLinkedOverlay => _Editor.HasLineLinkedOverlay;
            public ThemeBrushSet ThemeOverrides => new ThemeBrushSet { Brush = _Editor._SelectionBrushOverride };
            public EditorView View { get; }

            public IBrush TryGetBrushForTokenType(TokenType tokenType)
            {
                var color = tokenType == null ? null : _Editor.TokenColors?.GetTokenColor(tokenType.Group);
                if (color == null)
                    return null;
                if (!_Brushes.TryGetValue(color.Value, out var brush))
                    _Brushes[color.Value] = brush = new SolidColorBrush(color.Value);
                return brush;
            }
        }

        /// <summary>One visible line as the element sources see it; rectangles are relative to the top left of the line.</summary>
        private sealed class LineContext : IEditorLineContext
        {
            private readonly AdvancedEditorPresenter _Editor;
            private readonly Avalonia.Media.TextFormatting.TextLayout _Layout;
            private readonly int _LineHeight;
            private double _Band;

            public LineContext(AdvancedEditorPresenter editor, TextLine line, Avalonia.Media.TextFormatting.TextLayout layout, int lineHeight, double width)
            {
                _Editor = editor;
                Line = line;
                _Layout = layout;
                _LineHeight = lineHeight;
                Width = width;
            }

            public double Width { get; }

            public void SetBand(double band) => _Band = band;

            public TextLine Line { get; }
            public EditorViewMode ViewMode => EditorViewMode.Normal;
            public ElementLayer InteractiveControlsLayer => _Editor._TextArea.InteractiveLayer;
            public ElementLayer BelowSelectionHighlightLayer => _Editor._TextArea.BelowSelectionLayer;
            public ElementLayer DebuggerHighlightsLayer => _Editor._TextArea.DebuggerHighlightsLayer;
            public ElementLayer SelectionHighlightLayer => _Editor._TextArea.SelectionLayer;
            public ElementLayer StaticOverlayLayer => _Editor._TextArea.StaticOverlayLayer;

            public Rect InlineAreaRelativeToLine => new Rect(0, _Band, Width, _LineHeight);
            public Rect EntireAreaRelativeToLine => new Rect(0, 0, Width, _Band + _LineHeight);

            /// <summary>From the first character that is not blank to the end of the text.</summary>
            public Rect NonWhitespaceTextAreaRelativeToLine
            {
                get
                {
                    var text = Line.Text;
                    int first = 0;
                    while (first < text.Length && char.IsWhiteSpace(text[first]))
                        first++;
                    double left = XOf(first), right = XOf(text.Length);
                    return new Rect(left, _Band, Math.Max(0, right - left), _LineHeight);
                }
            }

            public SubLineMap SubLines => new SubLineMap((int)Math.Ceiling(XOf(Line.Text.Length)), null);

            /// <summary>
            /// The pixel offset of a character of the line (lines don't wrap here, so everything
            /// is on sub-line 0). An offset past the end, such as int.MaxValue, gives the end of
            /// the text.
            /// </summary>
            public StepRun StructuredPositionToPixels(StructuredPosition position, int offset) => new StepRun(XOf(offset), 0, _LineHeight);

            public IRebuildable Rebuilder => _Editor;

            private double XOf(int offset) => EditorTextArea.XOf(_Layout, Line.Text.Length, offset);
        }
    }
}
