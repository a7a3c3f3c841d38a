/*
 * Tracks a source range through two anchors created in an editor document, so the range is read
 * from the anchors' current positions rather than stored. With a null document both anchors stay
 * null, the coordinates read as Invalid and ToPositions falls back to default markers.
 * AnnotatedSpan adds a value, a label and a flag to such a range.
 */
using System;
using DravidorDevTools.Editor.Coordinates;

public class SourceSpan : IRegionState, IHighlightMarker, IDisposable
{
    public SourceSpan(EditorDocument2 document, SourceRange range)
    {
        // The start anchor uses StickToPrevious and the end anchor StickToNext; this span is
        // passed as each anchor's owner.
        startAnchor = document?.CreateAnchor(range.InclusiveStart, AnchorStickiness.StickToPrevious, this);
        endAnchor = document?.CreateAnchor(range.ExclusiveEnd, AnchorStickiness.StickToNext, this);
    }

    public SourceCaret ToPositions()
    {
        return new SourceCaret(StartAnchor?.GetReviewMarker() ?? default(ReviewMarker), EndAnchor?.GetReviewMarker() ?? default(ReviewMarker));
    }

    private readonly LineSegment3 startAnchor;
    private readonly LineSegment3 endAnchor;
    public LineSegment3 StartAnchor { get { return startAnchor; } }
    public LineSegment3 EndAnchor { get { return endAnchor; } }

    /// <summary>
    /// Releases both anchors; a span built without a document has none to release.
    /// </summary>
    public virtual void Dispose()
    {
        StartAnchor?.Dispose();
        EndAnchor?.Dispose();
    }

    public SourceCoordinates StartCoordinates => StartAnchor?.GetPosition() ?? SourceCoordinates.Invalid;
    public SourceCoordinates EndCoordinates => EndAnchor?.GetPosition() ?? SourceCoordinates.Invalid;
    /// <summary>
    /// Built fresh on every read from the anchors' current positions.
    /// </summary>
    public SourceRange Range => new SourceRange(StartCoordinates, EndCoordinates);
}

public class AnnotatedSpan<T1> : SourceSpan
{
    public AnnotatedSpan(EditorDocument2 document, SourceRange range, T1 value, string label = null) : base(document, range)
    {
        Value = (value);
        Label = (label);
    }

    private T1 currentValue;
    public virtual T1 Value { get { return currentValue; } set { currentValue = value; } }
    private string labelText;
    private bool isFlagged;

    /// <summary>
    /// Label and IsFlagged can be changed only from inside this assembly, while Value is publicly
    /// settable and virtual.
    /// </summary>
    public string Label { get { return labelText; } internal set { labelText = value; } }
    public bool IsFlagged { get { return isFlagged; } internal set { isFlagged = value; } }
}
