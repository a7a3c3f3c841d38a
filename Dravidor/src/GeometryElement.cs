/*
 * Draws a node's geometry, taken from the viewer's resources, as an outline in one brush. The
 * geometry is fetched once in the constructor for a span as long as the line height, and the
 * element's size is fixed from it.
 */
using Avalonia;
using Avalonia.Media;
using Dravidor.GUI.Portable.AdvancedEditor;

public class GeometryElement : LayoutElementBase, IScrollMetrics
{
	private readonly int lineHeight;

	private readonly IBrush lineBrush;

	private readonly int paddingLeft;

	private readonly ShapeResult shape;

	private readonly Size extent;

	public Size Extent => this.extent;

	public GeometryElement(ElementLayer destination, int lineHeight, IBrush lineBrush, AppHost viewer, object node, int paddingLeft, int paddingRight)
		: base(destination)
	{
		this.lineHeight = lineHeight;
		this.lineBrush = lineBrush;
		this.paddingLeft = paddingLeft;
		this.shape = viewer.Resources.GetGeometry(node, new LineSpan2
		{
			Length = lineHeight
		});
		// Width adds both paddings to the shape's bounds, e.g. bounds 10 wide with paddings 2 and
		// 3 give 15 by lineHeight.
		this.extent = new Size(this.shape.Bounds.Width + paddingLeft + paddingRight, lineHeight);
	}

	public override Avalonia.Size Measure(Avalonia.Size clientSize)
	{
		return this.Extent;
	}

	public override void Render(DrawingContext context)
	{
		if (this.shape.Geometry != null)
		{
			context.DrawGeometry(null, new Pen(this.lineBrush)
			{
				LineJoin = this.shape.LineJoin
			}, this.shape.Geometry);
		}
	}
}
