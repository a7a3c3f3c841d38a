/*
 * A non-interactive text run whose per-glyph advances set both its width and the conversion
 * between x positions and character indices.
 */
using System.Linq;
using Avalonia;
using Avalonia.Media;

public class GlyphRunElement : LayoutElementBase, IUnitConverter, IScrollMetrics
{
	private readonly IBrush brush;

	private readonly GlyphRun glyphRun;

	private readonly double[] advances;

	private readonly Size extent;

	public readonly string Text;

	public int Count => this.advances.Length;

	public Size Extent => this.extent;

	public GlyphRunElement(GlyphRun run, double[] advances, IBrush brush, int height, ElementLayer destination, string text)
		: base(destination)
	{
		this.brush = brush;
		this.Text = text;
		this.advances = advances;
		this.glyphRun = run;
		this.extent = new Size(Enumerable.Sum(this.advances), height);
	}

	public override string ToString()
	{
		return this.Text;
	}

	public override void Render(DrawingContext context)
	{
		context.DrawGlyphRun(this.brush, this.glyphRun);
	}

	public override Avalonia.Size Measure(Avalonia.Size clientSize)
	{
		return this.Extent;
	}

	/// <summary>
	/// Returns the glyph boundary nearest x, where a glyph counts only once x passes its midpoint,
	/// e.g. advances 10, 10 and 10 map x 14 to 1 and x 26 to 3.
	/// </summary>
	public int ToUnits(double x)
	{
		double num = 0.0;
		for (int i = 0; i < this.advances.Length; i++)
		{
			if (num + this.advances[i] / 2.0 >= x)
			{
				return i;
			}
			num += this.advances[i];
		}
		return this.advances.Length;
	}

	public double ToPixels(int count)
	{
		// Take stops at the array end, so counts past Count give the full width, and zero or
		// negative counts give 0.
		return Enumerable.Sum(Enumerable.Take(this.advances, count));
	}
}
