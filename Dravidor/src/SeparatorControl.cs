/*
 * A clickable horizontal rule: it fills Area with a transparent brush and draws a line along its
 * bottom edge. A left press raises Activated, and any handler exception is reported through
 * AppHost instead of escaping.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Dravidor.GUI.Portable.Abstractions;

public class ClickEventArgs : System.EventArgs {}

public class SeparatorControl : PortableSimpleControl
{
	public Rect Area;

	private IBrush lineBrush;

	public event EventHandler<ClickEventArgs> Activated;

	public SeparatorControl(Rect sourceRect, IBrush lineBrush, EventHandler<ClickEventArgs> onClick = null)
	{
		this.Area = sourceRect;
		this.lineBrush = lineBrush;
		if (onClick != null)
		{
			this.Activated += onClick;
		}
		this.Cursor = EditorCursors.Hand;
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		// Size runs from the origin to Area's far corner, so Area's offset is part of the measured
		// size.
		return new Size(this.Area.Right, this.Area.Bottom);
	}

	protected override void OnRender(DrawingContext context)
	{
		base.OnRender(context);
		context.DrawRectangle(Brushes.Transparent, null, this.Area);
		// The half-pixel shift centres a one-pixel pen on one pixel row instead of letting it
		// straddle two.
		context.DrawLine(new Pen(this.lineBrush), new Point(this.Area.Left, this.Area.Bottom + 0.5), new Point(this.Area.Right, this.Area.Bottom + 0.5));
	}

	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);
		if (e.GetPointerUpdateKind() == PointerUpdateKind.LeftButtonPressed)
		{
			e.Handled = true;
			try
			{
				this.Activated?.Invoke(this, new ClickEventArgs());
			}
			catch (Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}
	}

	protected override void OnMouseUp(MouseButtonEventArgs e)
	{
		base.OnMouseUp(e);
		// Left releases are marked handled too, so neither half of the click bubbles further.
		if (e.GetPointerUpdateKind() == PointerUpdateKind.LeftButtonReleased)
		{
			e.Handled = true;
		}
	}
}
