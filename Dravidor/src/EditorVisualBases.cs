/*
 * Base visuals that store a position as the top-left corner of a zero-sized Bounds, so setting
 * Offset discards any size. OffsetVisualBase also exposes VisualChildren publicly, and
 * NonHitTestableVisual reports every point as a miss.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Rendering;

public abstract class OffsetVisualBase : Visual
{
	public Vector Offset
	{
		get => (Vector)Bounds.TopLeft;
		set => Bounds = new Rect(value.X, value.Y, 0, 0);
	}

	public new IAvaloniaList<Visual> VisualChildren => base.VisualChildren;

	protected OffsetVisualBase()
	{
	}
}

public abstract class PositionedVisualBase : Visual
{
	public Vector Offset
	{
		get => (Vector)Bounds.TopLeft;
		set => Bounds = new Rect(value.X, value.Y, 0, 0);
	}

	protected PositionedVisualBase()
	{
	}
}

public abstract class NonHitTestableVisual : PositionedVisualBase, ICustomHitTest
{
	public bool HitTest(Point point)
	{
		return false;
	}

	protected NonHitTestableVisual()
	{
	}
}
