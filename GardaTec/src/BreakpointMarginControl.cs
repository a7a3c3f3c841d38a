using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.IDE.GUI.Debugging;
using GardaTec.Debugging;
using GardaTec.Debugging.Tracing;
using DravidorDevTools.Debugging;

/// <summary>
/// (An Avalonia control: the source editor it sits in, Dravidor's AdvancedEditorPresenter, is one.)
/// Left-edge editor margin that draws breakpoint, tracepoint and execution glyphs for each rendered
/// debug line, shows a hover popup for the line under the mouse and raises MarginClicked on left
/// clicks.
/// </summary>
class BreakpointMarginControl : PortableSimpleControl, IEditorBar, IBarLayout
{
    /// <summary>
    /// One entry per rendered line that carries an IDebugLine, replaced wholesale after each layout
    /// pass; never null, empty before the first pass.
    /// </summary>
    LineMarginEntry[] _contexts = Array.Empty<LineMarginEntry>();

    readonly ErrorReporter2 _errorReporter;
    readonly AdvancedEditorPresenter _editor;
    readonly IDocumentResolver3 _resolver;
    /// <summary>What the margin opens the tracepoint list through, when it is a window factory (the debugger's UI).</summary>
    readonly object _debuggerUI;

    int _width, _glyphSize;
    const int Padding = 1;
    DebuggerElementsTheme? _theme;
    IBrush? _background, _breakpointBrush, _tracepointBrush;

    IPen? _breakpointCircle, _tracepointCircle, _arrowBorder;

    /// <summary>
    /// Hover tracks the line number, so the faint preview circle and the popup follow the pointer
    /// line by line.
    /// </summary>
    LineMarginEntry? _hoveredContext = null;   //Current context where the mouse is hovering
    LineMarginEntry? _selectedContext = null;  //Context where the user pressed the mouse button
    Point _mousePressDownPoint;

    public BreakpointMarginControl(ErrorReporter2 errorReporter, AdvancedEditorPresenter editor, IDocumentResolver3 resolver, object debuggerUI)
    {
        _errorReporter = errorReporter;
        _editor = editor;
        _resolver = resolver;
        _debuggerUI = debuggerUI;

        // The popup is built once here and reused; its handlers decide per opening what content,
        // if any, to show.
        _hoverPopup = new HoverPopup(this, 30, 100);
        _hoverPopup.Opening += OnHoverPopupOpening;
        _hoverPopup.Closed += OnHoverPopupClosed;
        _hoverPopup.Shown += OnHoverPopupShown;

        KeyboardHelper.SubscribeLightTheme<DebuggerElementsTheme>(this, OnThemeChanged);
        MonitorVisibility(this, OnVisibilityChanged);
    }

    void OnHoverPopupShown(Popup p)
    {
    }

    /// <summary>
    /// If the mouse left the margin while the popup was open, OnMouseLeave kept the hover alive;
    /// clear it now so the preview circle does not linger.
    /// </summary>
    private void OnHoverPopupClosed(object? sender, EventArgs e)
    {
        if (!IsPointerOver)
        {
            _hoveredContext = null;
            InvalidateVisual();
        }
    }

    HoverPopup _hoverPopup;
    /// <summary>
    /// Leaving e.Content unset, for lines with no item or an item of another kind, means no popup
    /// content is supplied for that opening.
    /// </summary>
    private void OnHoverPopupOpening(object? sender, MouseSource e)
    {
        if (_hoveredContext is LineMarginEntry ctx)
        {
            IDebugItem item = _resolver.Resolve(ctx.Line, ctx.Summary);
            if (item != null)
            {
                if (_editor.Parent is Control)
                    _editor.CopyParentFontTo(this);

                if (item is IBreakpointRecord breakpoint)
                    e.Content = new BreakpointPopupPanel(breakpoint);
                else if (item is TracepointContent tracepoint && _debuggerUI is IWindowFactory windowFactory)
                    e.Content = new TracepointPopupModelPresenter(tracepoint, windowFactory);
                else
                    return;

                // Anchors the popup at the margin's right edge, level with the top of the hovered
                // line.
                e.Placement = new PopupContent.AtPoint(Bounds.Width, ctx.Top);
                e.ForwardMouseEvents = true;
            }
        }
    }

    /// <summary>
    /// The resolver subscription exists only while visible, so a hidden margin neither repaints nor
    /// stays reachable through the Changed event.
    /// </summary>
    private void OnVisibilityChanged(bool isVisible)
    {
        if (isVisible)
            _resolver.Changed += OnAnnotationsChanged;
        else
            _resolver.Changed -= OnAnnotationsChanged;
    }

    /// <summary>
    /// Refreshes cached summaries in place without a layout pass; repaints only when at least one
    /// line's state actually differs.
    /// </summary>
    private void OnAnnotationsChanged(object? sender, EventArgs e)
    {
        bool changed = false;
        for (int i = 0; i < _contexts.Length; i++)
        {
            BreakpointStateSummary summary = _resolver.Find(_contexts[i].Line);
            if (summary != _contexts[i].Summary)
            {
                _contexts[i].Summary = summary;
                changed = true;
            }
        }
        if (changed)
            InvalidateVisual();
    }

    public Control Control => this;
    public PortableDirection Edge => PortableDirection.Left;
    public int Order => 0;

    /// <summary>
    /// Rebuilds entries from the rendered lines; a null RenderedLines list counts as empty, and an
    /// unchanged list skips the repaint.
    /// </summary>
    public void OnLayoutPassCompleted(LayoutPassCompletedArgs result)
    {
        List<LineMarginEntry> newContexts = new List<LineMarginEntry>();
        foreach (var line in result.RenderedLines ?? Array.Empty<RenderedLine>())
            if (line.Line is IDebugLine debugLine)
                newContexts.Add(new LineMarginEntry(debugLine, line.InlineRectangleRelativeToTextArea.Top, line.InlineRectangleRelativeToTextArea.Bottom, _resolver.Find(debugLine)));

        if (!_contexts.SequenceEqual(newContexts))
        {
            _contexts = newContexts.ToArray();
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Width follows the editor's icon size; glyphs are inset by Padding on both sides, e.g. 16
    /// wide gives 14-pixel glyphs.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        _width = _editor.GlyphFactory.LineHeight;
        _glyphSize = _width - Padding * 2;

        return new Size(_width, availableSize.Height);
    }
    /// <summary>
    /// Top is inclusive and Bottom exclusive, so a point on a shared boundary belongs to the lower
    /// line; returns null below the last line.
    /// </summary>
    LineMarginEntry? GetHitContext(MouseEventArgs e)
    {
        Point pt = e.GetPosition(this);
        foreach (var ctx in _contexts)
            if (pt.Y >= ctx.Top && pt.Y < ctx.Bottom)
                return ctx;
        return null;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        LineMarginEntry? newContext = GetHitContext(e);

        // Compares line numbers rather than whole entries so summary or position changes on the
        // same line do not force a repaint.
        if (_hoveredContext?.Line?.GetLineNumber() != newContext?.Line?.GetLineNumber())
        {
            _hoveredContext = newContext;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // While the popup is open the hover stays, so its content and placement keep referring to
        // the same line.
        if (_hoveredContext != null &&  !_hoverPopup.IsPopupOpen)
        {
            _hoveredContext = null;
            InvalidateVisual();
        }
    }

    public event Action<BreakpointMarginControl, MarginClickEventArgs>? MarginClicked;

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);

        //Getting the context of what line the user is trying to insert and BP to or remove a BP from.
        LineMarginEntry? newContext = GetHitContext(e);

        // Only left presses that a MarginClicked handler marks Handled arm the click-to-popup
        // logic in OnMouseUp.
        if (newContext != null && e.GetPointerUpdateKind() == Avalonia.Input.PointerUpdateKind.LeftButtonPressed)
        {
            MarginClickEventArgs args = new MarginClickEventArgs(newContext.Value.Line);
            MarginClicked?.Invoke(this, args);

            if (args.Handled)
            {
                _selectedContext = newContext;
                _mousePressDownPoint = e.GetPosition(this);
            }
        }

    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);

        if(_selectedContext is LineMarginEntry context)
        {
            if (e.GetPointerUpdateKind() == Avalonia.Input.PointerUpdateKind.LeftButtonReleased)
            {
                Point mouseReleaseDownPoint = e.GetPosition(this);
                double cathetus1 = mouseReleaseDownPoint.X - _mousePressDownPoint.X;
                double cathetus2 = mouseReleaseDownPoint.Y - _mousePressDownPoint.Y;
                // This is the squared distance, so 25 means the release was under 5 pixels from
                // the press; e.g. a 3,4 move gives 25 and is treated as a drag.
                double hypot = (cathetus1 * cathetus1) + (cathetus2 * cathetus2);

                if (hypot < 25)
                {
                    // Re-reads the summary so the popup shown right after the click reflects the
                    // state the click handler just changed.
                    _hoveredContext = new LineMarginEntry(context.Line, context.Top, context.Bottom, _resolver.Find(context.Line));
                    _hoverPopup.RefreshNow();
                }
            }
        }

        // Cleared on every release, whatever button or distance, so a later release cannot reuse a
        // stale press.
        _selectedContext = null;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        drawingContext.DrawRectangle(_background ?? Brushes.Transparent, null, new Rect(0, 0, Bounds.Width, Bounds.Height));
        // Without a breakpoint brush nothing but the background is drawn.
        if (_theme == null || _breakpointBrush == null) return;
        foreach (var context in _contexts)
        {
            BreakpointStateSummary result = context.Summary;
            if(result.Breakpoint != ObservableBreakpointState.None)
                LineStateGlyph.DrawBreakpoint(drawingContext, result.Breakpoint, new Point(Padding, context.Top), _glyphSize, _breakpointCircle, _breakpointBrush);

            // A breakpoint glyph hides any tracepoint on the same line; the hover preview appears
            // only on lines with neither.
            if (result.Breakpoint == ObservableBreakpointState.None && (result.Tracepoint != ObservableTracepointState.None && result.Tracepoint != ObservableTracepointState.INeitherKnowNorCareIfTheTracepointHasbeenCompiled))
                LineStateGlyph.DrawTracepoint(drawingContext, result.Tracepoint, new Point(Padding, context.Top), _glyphSize, _tracepointCircle, _tracepointBrush);
            else if (result.Breakpoint == ObservableBreakpointState.None && _hoveredContext?.Line?.GetLineNumber() == context.Line?.GetLineNumber())
            {
                using (drawingContext.PushOpacity(0.25))
                {
                    drawingContext.DrawEllipse(_breakpointBrush, null, new Point(Padding + (_glyphSize / 2.0), context.Top + (_glyphSize / 2.0)), _glyphSize / 2.0, _glyphSize / 2.0);
                }
            }
            // Drawn last so the execution mark sits on top of any breakpoint or tracepoint glyph.
            if (result.Execution != ObservableLineExecutionState.None)
                LineStateGlyph.DrawExecutionState(drawingContext, result.Execution, new Point(Padding, context.Top), _glyphSize, _arrowBorder, _theme);
        }
    }

    private void OnThemeChanged(DebuggerElementsTheme theme)
    {
        _theme = theme;
        // The theme's WPF brushes are turned into Avalonia ones, and the pens built, per theme
        // change rather than per render; a missing brush leaves its pen null.
        _background = LineStateGlyph.ToBrush(theme?.SideBarBackground);
        _breakpointBrush = LineStateGlyph.ToBrush(theme?.BreakpointCircle);
        _tracepointBrush = LineStateGlyph.ToBrush(theme?.TracepointGlyph);
        _breakpointCircle = _breakpointBrush is IBrush b ? new Pen(b, 2) : null;
        _tracepointCircle = _tracepointBrush is IBrush t ? new Pen(t, 2) : null;
        _arrowBorder = LineStateGlyph.ToBrush(theme?.ArrowBorder) is IBrush a ? new Pen(a, 1) : null;
        InvalidateVisual();
    }

    /// <summary>
    /// Snapshot of one rendered line: its debug line, vertical extent in margin coordinates and
    /// last known summary. Value equality lets SequenceEqual detect unchanged layouts.
    /// </summary>
    private struct LineMarginEntry : IEquatable<LineMarginEntry>
    {
        IDebugLine line;
        double top;
        double bottom;
        BreakpointStateSummary summary;

        public LineMarginEntry(IDebugLine line, double top, double bottom, BreakpointStateSummary summary)
        {
            this.line = line;
            this.top = top;
            this.bottom = bottom;
            this.summary = summary;
        }

        public IDebugLine Line { readonly get => line; set => line = value; }

        public double Top { readonly get => top; set => top = value; }

        public double Bottom { readonly get => bottom; set => bottom = value; }

        public BreakpointStateSummary Summary { readonly get => summary; set => summary = value; }

        //Default overrides from ValueType class.
        public override readonly string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("LineContext");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private readonly bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Line = ");
            builder.Append(Line);
            builder.Append(", Y = ");
            builder.Append(Top.ToString());
            builder.Append(", YEnd = ");
            builder.Append(Bottom.ToString());
            builder.Append(", Summary = ");
            builder.Append(Summary.ToString());
            return true;
        }

        public static bool operator !=(LineMarginEntry left, LineMarginEntry right) => !(left == right);
        public static bool operator ==(LineMarginEntry left, LineMarginEntry right) => left.Equals(right);

        public override readonly int GetHashCode()
        {
            return ((EqualityComparer<IDebugLine>.Default.GetHashCode(line) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(top)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(bottom)) * -1521134295 + EqualityComparer<BreakpointStateSummary>.Default.GetHashCode(summary);
        }

        public override readonly bool Equals(object? obj) => obj is LineMarginEntry other && Equals(other);

        public readonly bool Equals(LineMarginEntry other)
        {
            return EqualityComparer<IDebugLine>.Default.Equals(line, other.line)
                && EqualityComparer<double>.Default.Equals(top, other.top)
                && EqualityComparer<double>.Default.Equals(bottom, other.bottom)
                && EqualityComparer<BreakpointStateSummary>.Default.Equals(summary, other.summary);
        }

        public readonly void Deconstruct(out IDebugLine line, out double top, out double bottom, out BreakpointStateSummary summary)
        {
            line  = Line;
            top   = Top;
            bottom = Bottom;
            summary = Summary;
        }
    }

    /// <summary>
    /// What the hover popup shows over a line with a breakpoint: the line, and its condition, which
    /// can be edited and applied, and whether it records instead of stopping.
    /// </summary>
    sealed class BreakpointPopupPanel : UserControl, ICloseRequestable
    {
        public BreakpointPopupPanel(IBreakpointRecord breakpoint)
        {
            var panel = new StackPanel { Margin = new Thickness(6), Spacing = 4 };
            panel.Children.Add(new TextBlock { Text = "Breakpoint: " + breakpoint.PrimaryLine, FontWeight = FontWeight.Bold });

            var condition = new TextBox { Text = breakpoint.Condition ?? "", MinWidth = 160, Watermark = "condition" };
            var hasCondition = new CheckBox { Content = "Stop only when", IsChecked = breakpoint.HasCondition };
            var recording = new CheckBox { Content = "Record data instead of stopping", IsChecked = breakpoint.IsRecording };
            var apply = new Button { Content = "Apply", HorizontalAlignment = HorizontalAlignment.Left };
            apply.Click += (s, e) =>
            {
                try
                {
                    breakpoint.Condition = condition.Text;
                    breakpoint.HasCondition = hasCondition.IsChecked == true && !string.IsNullOrWhiteSpace(condition.Text);
                    breakpoint.IsRecording = recording.IsChecked == true;
                    breakpoint.Apply();
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    AppHost.ReportException(this, ex);
                }
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            row.Children.Add(hasCondition);
            row.Children.Add(condition);
            panel.Children.Add(row);
            panel.Children.Add(recording);
            panel.Children.Add(apply);
            Content = panel;
        }

        public event EventHandler? CloseRequested;
    }

    /// <summary>
    /// LineNumber is -1 when no line is attached. Setting Handled lets a click open the hover popup
    /// on release.
    /// </summary>
    public class MarginClickEventArgs : EventArgs
    {
        public readonly IDebugLine Line;
        private bool _handled;
        public int LineNumber => (Line?.GetLineNumber() ?? -1);
        public bool Handled { get => _handled; set => _handled = value; }

        public MarginClickEventArgs(IDebugLine line)
        {
            Line = line;
        }
    }
}
