/*
 * A drop-down arrow button: it measures as one line-height square plus left padding and draws a
 * downward triangle. On a left press it opens a context menu below itself, built from its host
 * when that host is a ContextMenuSource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Abstractions;

internal class ContextMenuButton : PortableSimpleControl
{
	private readonly ButtonHost host;

	private readonly IBrush brush;

	public int padding;

	private double height;

	public ContextMenuButton(ButtonHost stack, IBrush brush)
	{
		this.padding = 5;
		this.host = stack;
		this.brush = brush;
		this.Cursor = EditorCursors.Hand;
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		// The height is kept for OnRender, so drawing uses the height from the last measure.
		this.height = availableSize.Height;
		return new Size(padding + availableSize.Height, availableSize.Height);
	}

	protected override void OnRender(DrawingContext context)
	{
		context.DrawRectangle(Brushes.Transparent, null, new Rect(0.0, 0.0, this.height + padding, this.height));
		// With height 20 and padding 5 the triangle's base runs from (5,6) to (20,6) and its apex
		// is at (12.5,14).
		PathGeometry geometry = ShapeGeometries.CreateArrowGeometry(PortableDirection.Bottom, this.height * 0.3, this.padding, this.height, this.height * 0.7);
		context.DrawGeometry(this.brush, null, geometry);
		base.OnRender(context);
	}

	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);
		if (e.GetPointerUpdateKind() != PointerUpdateKind.LeftButtonPressed)
		{
			return;
		}
		if (this.host is ContextMenuSource stack)
		{
			ContextMenu contextMenu = ContextMenuFactory.CreateContextMenu(stack, AppHost.FindHost(this, false));
			contextMenu.PlacementTarget = this;
			contextMenu.Placement = PlacementMode.Bottom;
			contextMenu.Open(this);
		}
	}
}
