/*
 * Shades the lines where debugging is stopped, replayed or waiting in a parent frame. The provider
 * redraws the whole editor whenever the resolver reports a change. It also keeps the latest theme,
 * with a frame pen built from it. For each line, the pass asks the resolver for the execution
 * state, picks the theme brush for that state, and returns a highlight layer over the line's
 * non-whitespace text. When the segments and area are unchanged, the existing layer is reused
 * instead.
 */
using Dravidor.GUI.Portable.AdvancedEditor;
using GardaTec.Debugging;
using DravidorDevTools.Debugging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;


class CurrentLineLayoutProvider : ICustomElementSource
{
    AdvancedEditorPresenter _editor;
    DebuggerElementsTheme? _theme;
    Pen? _framePen;
    readonly IDocumentResolver3 _resolver;

    public CurrentLineLayoutProvider(AdvancedEditorPresenter editor, IDocumentResolver3 resolver)
    {
        _editor = editor;
        _resolver = resolver;

        _resolver.Changed += delegate {
            _editor.InvalidateEverything();
        };
        KeyboardHelper.SubscribeLightTheme<DebuggerElementsTheme>(editor, (t) =>
        {
            _theme = t;
            // The frame pen exists only when the theme has a parent-frame arrow; it then draws the
            // line highlight border at thickness 1.
            _framePen = t.ParentFrameArrow is null ? null : new Pen(t.LineHighlightBorder, 1);
        });
    }

    public ILayoutPass BeginLayoutPass(ILayoutContext overalResults)
    {
        return new CurrentLineLayoutPass(this, overalResults);
    }

    private class CurrentLineLayoutPass : ILayoutPass, IDisposable
    {
        CurrentLineLayoutProvider _layer;
        ILayoutContext _result;

        public CurrentLineLayoutPass(CurrentLineLayoutProvider layer, ILayoutContext result)
        {
            _layer = layer;
            _result = result;
        }

        public LayoutPassKind Pass => LayoutPassKind.Decorations;

        public ILayoutPresenter? CreateLineRelatedElement(EditorLineContext line, ILayoutPresenter? existingElement)
        {
            // Until the first theme arrives, no line is highlighted.
            if (!(line.Line is IDebugLine debuggerLine) || _layer._theme == null)
                return null;

            BreakpointStateSummary result = _layer._resolver.Find(debuggerLine);

            Brush? highlight;
            switch (result.Execution)
            {
                case ObservableLineExecutionState.None:
                    return null;
                case ObservableLineExecutionState.ActiveLine:
                    highlight = _layer._theme.ActiveLineHighlight;
                    break;
                case ObservableLineExecutionState.ReplayedLine:
                    highlight = _layer._theme.ReplayedLineHighlight;
                    break;
                case ObservableLineExecutionState.TemporaryStopLine:
                    highlight = _layer._theme.TemporaryStopLineHighlight;
                    break;
                case ObservableLineExecutionState.ParentFrame:
                    highlight = _layer._theme.ParentFrameHighlight;
                    break;
                // Any execution state not listed above is drawn with the other-thread highlight.
                default:
                    highlight = _layer._theme.OtherThreadHighlight;
                   break;
            }
            if (highlight == null)
                return null;

            var nonWhitespaceArea = line.NonWhitespaceTextAreaRelativeToLine;  //Gets line measurement XY coordinates
            // One segment covers the non-whitespace text, with both edges truncated to whole
            // pixels: left 40.7 and right 200.2 give 40 to 200.
            var highlights = new List<LayerHighlights.HighlightLayer.HighlightSegment>() { new LayerHighlights.HighlightLayer.HighlightSegment((int)nonWhitespaceArea.Left, (int)nonWhitespaceArea.Right, ThemeBrushes.ToAvalonia(highlight)) };

            var entire = line.InlineAreaRelativeToLine;
            // The existing layer is kept when its segments equal the new ones in order and it
            // already covers the same inline area.
            if ((existingElement as LayerHighlights.HighlightLayer) is { } elh)
                if (elh.Lines.SequenceEqual(highlights) && elh.RenderedArea(entire))
                        return existingElement;

            return new LayerHighlights.HighlightLayer(line.DebuggerHighlightsLayer, entire, highlights, false, ThemeBrushes.ToAvalonia(_layer._framePen));

        }

        public void Dispose()
        {

        }
    }
}

/// <summary>
/// The debugger's theme holds WPF brushes while the editor that draws the highlights is Avalonia:
/// a solid brush (or a pen of one) becomes the Avalonia brush of the same colour and opacity; other
/// kinds of brushes draw nothing.
/// </summary>
static class ThemeBrushes
{
    /// <summary>
    /// The colour's channels, alpha included, are copied one by one, and the brush opacity is
    /// passed separately, so both carry over.
    /// </summary>
    public static Avalonia.Media.IBrush ToAvalonia(System.Windows.Media.Brush brush)
    {
        if (brush is System.Windows.Media.SolidColorBrush solid)
        {
            var c = solid.Color;
            return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(c.A, c.R, c.G, c.B), solid.Opacity);
        }
        return null;
    }

    public static Avalonia.Media.IPen ToAvalonia(System.Windows.Media.Pen pen)
    {
        var brush = pen == null ? null : ToAvalonia(pen.Brush);
        // A null pen, or a pen whose brush does not convert, gives no pen; otherwise the thickness
        // is kept.
        return brush == null ? null : new Avalonia.Media.Pen(brush, pen.Thickness);
    }
}
