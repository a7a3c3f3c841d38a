/*
 * A clickable, boxed text label: it draws a pre-shaped glyph run inside an outlined rectangle and
 * raises Clicked on a mouse press.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Dravidor.GUI.Portable.Abstractions;

internal class GlyphRunControl : PortableSimpleControl
{
	public event EventHandler Clicked;

	private GlyphRun glyphRun;

	private double[] advances;

	private readonly IBrush backgroundBrush;

	private IBrush textBrush;

	private int lineHeight;

	private string text;

	private int margin;

	private int padding;

	public GlyphRunControl(GlyphRun run, double[] advances, IBrush backgroundBrush, IBrush textBrush, int lineHeight, string text)
	{
		this.glyphRun = run;
		this.advances = advances;
		this.backgroundBrush = backgroundBrush;
		this.textBrush = textBrush;
		this.lineHeight = lineHeight;
		this.text = text;
		this.margin = 2;
		this.padding = 2;
		this.Cursor = EditorCursors.Hand;
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		// Width is the sum of the glyph advances plus margin and padding on both sides, e.g.
		// advances 7, 7 and 7 give 21 + 2 * (2 + 2) = 29.
		return new Size(this.advances.Sum() + 2 * (this.margin + this.padding), this.lineHeight);
	}

	protected override void OnRender(DrawingContext context)
	{
		base.OnRender(context);
		Size size = AvaloniaExtensions.GetSize(this);
		// The box is inset by margin on each side and outlined with the text brush.
		context.DrawRectangle(this.backgroundBrush, new Pen(this.textBrush), new Rect(margin, 0.0, size.Width - this.margin * 2, size.Height));
		// Glyphs start after margin plus padding, 4 pixels in, inside the box.
		TranslateTransform translateTransform = new TranslateTransform(this.margin + this.padding, 0.0);
		using (context.PushTransform(translateTransform.Value))
		{
			context.DrawGlyphRun(this.textBrush, this.glyphRun);
		}
	}

	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);
		// Any mouse button raises Clicked, and exceptions from its handlers are caught and
		// discarded here.
		try
		{
			EventHandler eventHandler = this.Clicked;
			if (eventHandler != null)
			{
				eventHandler(this, System.EventArgs.Empty);
			}
		}
		catch
		{
		}
	}
}
