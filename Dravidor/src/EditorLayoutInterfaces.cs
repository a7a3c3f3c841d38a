/*
 * Declares the contracts of the editor's per-line layout. A layout pass source opens a disposable
 * pass for a view state, and the pass builds line-related presenters from templates. Each
 * presenter gets a line context that supplies the line, its layers, its rectangles and a mapping
 * from structured positions to pixels. Presenters measure themselves and then arrange onto a
 * layer. When a pass completes, listeners receive the rendered line segments, and adornments
 * attach to an editor edge in a given order.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Dravidor.GUI.Portable.AdvancedEditor;
using LayoutDocument = Dravidor.GUI.Portable.AdvancedEditor.TextDocument;

public interface IEditorAdornment
{
    Control Control { get; }
    PortableDirection Edge { get; }
    int Order { get; }
}

public interface IEditorLineItem : IEditorAdornment
{
    ILayoutPassSource Layout { get; }
    ElementLayer Layer { get; }
}

public interface IScrollBarAdornment : IEditorAdornment
{
    AdvancedScrollBar ScrollBar { get; }
    /// <summary>
    /// ShouldShow is write-only: callers can set it but cannot read it back.
    /// </summary>
    bool ShouldShow { set; }
}

public interface IPositionedAdornment : IEditorAdornment
{
    void PlaceAt(PointerDragEventArgs args, TextLine line);
}

public interface IEditorLineContext
{
    TextLine Line { get; }
    EditorViewMode ViewMode { get; }
    ElementLayer InteractiveControlsLayer { get; }
    ElementLayer BelowSelectionHighlightLayer { get; }
    /// <summary>Where the debugger's current-line and breakpoint highlights go: under the selection and the text.</summary>
    ElementLayer DebuggerHighlightsLayer { get; }
    ElementLayer SelectionHighlightLayer { get; }
    ElementLayer StaticOverlayLayer { get; }
    /// <summary>
    /// All three rectangles are relative to the line: the inline area, the whole area, and the area
    /// holding non-whitespace text.
    /// </summary>
    Rect InlineAreaRelativeToLine { get; }
    Rect EntireAreaRelativeToLine { get; }
    Rect NonWhitespaceTextAreaRelativeToLine { get; }
    SubLineMap SubLines { get; }
    /// <summary>
    /// Maps a structured position on one sub-line of this line to a pixel run.
    /// </summary>
    StepRun StructuredPositionToPixels(StructuredPosition position, int subLine);
    IRebuildable Rebuilder { get; }
}

public interface ILayoutPassSource
{
    /// <summary>
    /// The returned pass is IDisposable, so the caller that begins it owns it and disposes it.
    /// </summary>
    ILayoutPass BeginLayoutPass(IEditorViewState state);
}

public interface ILayoutPass : IDisposable
{
    /// <summary>
    /// Builds a presenter for one line from a template, using the context's line, layers and
    /// geometry.
    /// </summary>
    ILayoutPresenter CreateLineRelatedElement(IEditorLineContext context, ILayoutPresenter template);
    LayoutPassPhase Pass { get; }
}

public interface ILayoutPassListener
{
    void OnLayoutPassCompleted(ILayoutPassResult result);
}

public interface ILayoutPassResult
{
    LayoutDocument Document { get; }
    ILineSegment[] RenderedLines { get; }
}

public interface ILineSegment
{
    TextLine Line { get; }
    Rect InlineRectangleRelativeToTextArea { get; }
}

/// <summary>
/// What the editor measures for one line and puts on one of its layers.
/// </summary>
public interface ILayoutElement
{
    PresenterKind LayoutKind { get; }
    ElementLayer Destination { get; }
    Size Measure(Size availableSize);
}

public interface ILayoutPresenter : ILayoutElement
{
    /// <summary>
    /// Comes after Measure, matching the Measure-then-Arrange phase order.
    /// </summary>
    void ArrangeOnLayer(IEditorLineContext context, LayoutSlot slot);
}

public interface IConfigurablePresenter : ILayoutPresenter
{
    PositionedVisualBase Options { get; }
}

public interface IEditorAttachable : ILayoutPresenter
{
    Control Control { get; }
    void OnRemovedFromEditor();
}

public interface IRebuildable
{
    void InvalidateEditorLayout();
}

public interface IEditorViewState
{
    TextRange SelectionRange { get; }
    int AutoScrollDelta { get; }
    AdvancedEditorTheme Theme { get; }
    /// <summary>An overlay tied to a line (a popup under it) is shown.</summary>
    bool HasLineLinkedOverlay { get; }
    ThemeBrushSet ThemeOverrides { get; }
    EditorView View { get; }
    IBrush TryGetBrushForTokenType(TokenType tokenType);
}

internal interface IScrollMetrics
{
    Vector Offset { get; }
    Size Extent { get; }
}

public interface IScrollDeltaApplier : IDisposable
{
    void ApplyDelta(Vector delta);
}

internal interface IUnitConverter
{
    double ToPixels(int units);
    /// <summary>
    /// Takes a double and returns an int, so a pixels-to-units-to-pixels round trip can lose
    /// fractional pixels.
    /// </summary>
    int ToUnits(double pixels);
    int Count { get; }
}

public interface ITokenColorProvider
{
    int Generation { get; }
    /// <summary>
    /// The nullable result lets a token have no color at all.
    /// </summary>
    Color? GetTokenColor(object token);
}

public interface IHitTester
{
    bool Contains(Control control, Rect rect);
}
