using System;
using Avalonia.Media;

public enum PresenterKind
{
    Inline,
    Line,
    Block,
    Margin,
    Overlay,
    InteractiveControls,
    TracepointsAndTemporaryBreakpoints,
    InteractiveOverlay,
    ZoomToWindow,
}

/// <summary>
/// The pass of a layout that a source's elements belong to. Measure passes run before the line's
/// geometry is final; the others run after it, in the order given here.
/// </summary>
public enum LayoutPassPhase
{
    Measure,
    Arrange,
    BeforeText,
    MainText,
    Content,
    Inline,
    Decorations,
    BeforeRendering,
}

public enum WrapMode
{
    None,
    Word,
    Character,
    Balanced,
    Anywhere,
}

public enum TextAlignment
{
    Left,
    Center,
    Right,
}

/// <summary>
/// These values are single bits, so several highlight styles can be combined on one span.
/// </summary>
[Flags]
public enum HighlightFlags
{
    None = 0,
    Underline = 1,
    Strikethrough = 2,
    Border = 4,
    Shadow = 8,
}

public enum DragState
{
    Idle,
    Dragging,
    Dropped,
    Aborted,
    FORCED_SKIP,
}

public static class LayoutConstants
{
    public const double DefaultColumnWidth = 120d;
}

public static class LayoutDefaults
{
    public const int DefaultIndex = 0;
}

public struct TextPosition
{
    public int Line;
    public int Column;
    public int Offset;
}

public struct LineSpan2
{
    public int Length;
}

public struct ThemeBrushSet
{
    /// <summary>
    /// This holds a single brush that overrides the theme.
    /// </summary>
    public IBrush Brush;
}
