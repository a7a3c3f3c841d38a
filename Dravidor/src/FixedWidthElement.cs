/*
 * A fixed-width inline gap, charWidth times Count pixels, that caret conversion treats as one
 * unit: any positive unit count maps to the full width, and a point maps to unit 1 only past the
 * midpoint.
 */
using Avalonia;
using Avalonia.Media;

internal class FixedWidthElement : IConfigurablePresenter, ILayoutPresenter, IUnitConverter, IScrollMetrics
{
	private readonly ElementLayer destination;

	private readonly int count;

	private double charWidth;

	private Rect arrangeRect;

	public PositionedVisualBase Options => null;

	public PresenterKind LayoutKind => PresenterKind.Inline;

	public ElementLayer Destination => destination;

	public int Count => count;

	public Avalonia.Vector Offset => new Avalonia.Vector(arrangeRect.Left, arrangeRect.Top);

	public Size Extent => arrangeRect.Size;

	public FixedWidthElement(ElementLayer destination, int charsToSkip, double eolCharWidth)
	{
		this.destination = destination;
		this.charWidth = eolCharWidth;
		this.count = charsToSkip;
	}

	public void ArrangeOnLayer(IEditorLineContext source, LayoutSlot layer)
	{
		// Offset and Extent read this rectangle, so they hold default values until the first
		// arrange.
		arrangeRect = layer.ArrangeRect;
	}

	public Size Measure(Size clientSize)
	{
		return new Size(charWidth * Count, clientSize.Height);
	}

	public double ToPixels(int units)
	{
		if (units > 0)
		{
			return charWidth * Count;
		}
		return 0.0;
	}

	public int ToUnits(double x)
	{
		// With charWidth 8 and Count 4 the width is 32, so x 17 gives 1 and x 16 gives 0.
		if (x > charWidth * Count / 2.0)
		{
			return 1;
		}
		return 0;
	}
}
