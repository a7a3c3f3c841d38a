using Avalonia;
using Avalonia.Media;

public partial class HighlightRectElement : LayoutElementBase, ILayoutPresenter
{
	private readonly IBrush brush;

	public readonly Rect Area;

	/// <summary>
	/// A filled rectangle; Area is compared by the selection builder so an unchanged element can be
	/// reused.
	/// </summary>
	public HighlightRectElement(ElementLayer destination, IBrush brush, Rect rect)
		: base(destination)
	{
		this.brush = brush;
		this.Area = rect;
	}

	/// <summary>
	/// The element reaches from the top left of its slot to the far corner of Area.
	/// </summary>
	public override Size Measure(Size clientSize) => new Size(this.Area.Right, this.Area.Bottom);

	public override void Render(DrawingContext context)
	{
		context.DrawRectangle(this.brush, null, this.Area);
	}

	public override void ArrangeOnLayer(IEditorLineContext source, LayoutSlot layer)
	{
		base.ArrangeOnLayer(source, layer);
	}
}
