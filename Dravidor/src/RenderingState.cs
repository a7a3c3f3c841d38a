/*
 * Holds small value types used while laying out rows. SubLineMap stores one integer per segment
 * and has a fallback value. StepRun describes a run of equal steps that starts at an offset.
 * LayoutSlot arranges a control into a fixed rectangle and keeps the control's clip geometry in
 * step with the slot's active clip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Dravidor.Core.Tools;
using System;
using System.Collections.Generic;

public struct SubLineMap
{
    private readonly int _fallbackValue;
    private readonly int[] _values;

    /// <summary>
    /// Without an array there is one segment; otherwise the count includes the appended last value.
    /// </summary>
    public int SegmentCount => _values?.Length ?? 1;

    public int ValueAt(int index)
    {
        int? value = _values == null ? null : DataExtensions.TryGet2(_values, index);
        if (!value.HasValue)
            return _fallbackValue;
        return value.Value;
    }

    /// <summary>
    /// values needs at least one item, since values[0] is read. With [3, 5] and lastValue 9, the
    /// array becomes [3, 5, 9], SegmentCount is 3 and the fallback is 3.
    /// </summary>
    public SubLineMap(int lastValue, List<int> values)
    {
        _values = null;
        if (values == null)
        {
            _fallbackValue = lastValue;
            return;
        }

        _fallbackValue = values[0];
        _values = new int[values.Count + 1];
        for (int i = 0; i < values.Count; i++)
            _values[i] = values[i];
        _values[values.Count] = lastValue;
    }

    public override string ToString() => $"(#{SegmentCount}) sub-lines";
}

public struct StepRun
{
    public double Offset;
    public int Count;
    public int Step;

    /// <summary>
    /// Integer value of the <see cref="Offset"/> dimension.
    /// </summary>
    public int RoundedOffset => (int)Math.Round(Offset);

    public Vector AsVector => new Vector(Offset, TotalLength);

    /// <summary>
    /// Count 4 with Step 15 gives 60; AsVector pairs this with the offset.
    /// </summary>
    public int TotalLength => Count * Step;

    public StepRun(double offset, int count, int step)
    {
        Offset = offset;
        Count = count;
        Step = step;
    }

    /// <summary>
    /// Returns a new <see cref="StepRun"/> value with the specified value added to it's <see cref="Offset"/> component
    /// </summary>
    public StepRun Shift(int value) => new StepRun(Offset + value, Count, Step);
}

public partial struct LayoutSlot
{
    public readonly Rect ArrangeRect;
    Rect _clipRect;
    public bool ForceRearrange;

    /// <summary>
    /// A default clip rectangle has zero width, so a new slot reports no clip.
    /// </summary>
    public bool HasClip => _clipRect.Width > 0;

    public LayoutSlot(Rect arrangeRect)
    {
        ArrangeRect = arrangeRect;
        ForceRearrange = false;
        _clipRect = default(Rect);
    }

    public void ApplyLayout(Control row, ElementLayer controlPlacement)
    {
        // When a hit tester reports that the row already contains ArrangeRect, the Arrange call is
        // skipped.
        if (controlPlacement is IHitTester tester)
        {
            if (!tester.Contains(row, ArrangeRect))
                row.Arrange(ArrangeRect);
        }
        else
            row.Arrange(ArrangeRect);

        // A null active rectangle removes any clip. Otherwise an existing RectangleGeometry is
        // updated in place instead of being replaced.
        var newRect = ActiveRect();
        if (newRect == null)
        {
            if (row.Clip != null)
                row.Clip = null;
        }
        else
        {
            if (row.Clip is RectangleGeometry geometry)
                geometry.Rect = (Rect)newRect;
            else
                row.Clip = new RectangleGeometry((Rect)newRect);
        }
    }

    public void SetClipRect(Rect clipRect)
    {
        _clipRect = clipRect;
    }
}
