using System;
using Avalonia.Input;
using Dravidor.GUI.Portable.Controls.HyperGrid;

/// <summary>
/// Reports which grid item got a pointer event and which button change triggered it.
/// </summary>
public class HyperGridItemPointerEventArgs : EventArgs
{
    public readonly HyperGridBoxItem Item;
    public readonly PointerUpdateKind UpdateKind;

    public HyperGridItemPointerEventArgs(HyperGridBoxItem item, PointerUpdateKind updateKind)
    {
        Item = item;
        UpdateKind = updateKind;
    }
}

/// <summary>
/// The array is passed as given, not copied, and the field stays writable.
/// </summary>
public class ValuesEventArgs : EventArgs
{
    public object[] Values;

    public ValuesEventArgs(object[] values)
    {
        Values = values;
    }
}

/// <summary>
/// Base for list change notices: either a full reset or a change tied to one item.
/// </summary>
public abstract class ListChangeEventArgs : EventArgs
{
    protected ListChangeEventArgs()
    {
    }

    public class ResetEventArgs : ListChangeEventArgs
    {
    }

    public abstract class ItemChangeEventArgs : ListChangeEventArgs
    {
        public readonly object Item;

        /// <summary>
        /// Lets a listener keep following the item after the notice has been handled.
        /// </summary>
        public abstract ISubscope CreateTracker();

        protected ItemChangeEventArgs(object item)
        {
            Item = item;
        }
    }
}

/// <summary>
/// Result of a viewport lookup in row units, kept as doubles so fractional positions fit.
/// </summary>
public struct VisibleItemRange
{
    public readonly double AnchorIndex;
    /// <summary>
    /// Rows from the first visible one to the end of the list, never below 0.
    /// </summary>
    public readonly double ItemsAfter;
    public readonly double FirstVisibleIndex;
    public readonly bool IsLeadingEdge;
    public readonly bool HasMoreItems;

    public VisibleItemRange(double anchorIndex, double itemsAfter, double firstVisibleIndex, bool isLeadingEdge, bool hasMoreItems)
    {
        AnchorIndex = anchorIndex;
        ItemsAfter = itemsAfter;
        FirstVisibleIndex = firstVisibleIndex;
        IsLeadingEdge = isLeadingEdge;
        HasMoreItems = hasMoreItems;
    }
}

/// <summary>
/// Input for a viewport lookup: the anchors at both ends plus the scroll geometry.
/// </summary>
public readonly struct ViewportRequest
{
    public readonly IStateNode StartAnchor;
    public readonly IStateNode EndAnchor;
    /// <summary>
    /// Zero makes the lookup return an empty range.
    /// </summary>
    public readonly int SegmentCount;
    public readonly double ExtentLength;
    public readonly double ScrollOffset;

    public ViewportRequest(IStateNode startAnchor, IStateNode endAnchor, int segmentCount, double extentLength, double scrollOffset)
    {
        StartAnchor = startAnchor;
        EndAnchor = endAnchor;
        SegmentCount = segmentCount;
        ExtentLength = extentLength;
        ScrollOffset = scrollOffset;
    }
}

/// <summary>
/// Where to navigate: either an end of the list or a numeric row index.
/// </summary>
public abstract class NavigationTarget
{
    protected NavigationTarget()
    {
    }

    public sealed class EdgeTarget : NavigationTarget
    {
        /// <summary>
        /// Collapsed means the first item; any other value means the last.
        /// </summary>
        public readonly ExpandState Edge;

        public EdgeTarget(ExpandState edge)
        {
            Edge = edge;
        }
    }

    public sealed class IndexTarget : NavigationTarget
    {
        /// <summary>
        /// A double; it is rounded to the nearest row when resolved.
        /// </summary>
        public readonly double Index;

        public IndexTarget(double index)
        {
            Index = index;
        }
    }
}
