using System;

/// <summary>
/// Draws the guide lines and labels of graphs, measurement overlays and the build log's timing
/// bar: straight lines across a range and glyph runs placed by their top left corner. There is a
/// form for the WPF drawing context (the graph views) and one for the Avalonia one (the editors).
/// With <c>snapToPixels</c>, a line is moved by half a pixel so that a 1-pixel pen covers whole
/// pixels instead of blurring over two.
/// </summary>
public static class GuideRenderer
{
	static double Snap(double coordinate, bool snap) => snap ? Math.Floor(coordinate) + 0.5 : coordinate;

	public static void DrawHorizontalLine(System.Windows.Media.DrawingContext dc, System.Windows.Media.Pen pen, double x1, double x2, double y, bool snapToPixels)
	{
		if (dc == null || pen == null)
			return;
		y = Snap(y, snapToPixels);
		dc.DrawLine(pen, new System.Windows.Point(x1, y), new System.Windows.Point(x2, y));
	}

	public static void DrawVerticalLine(System.Windows.Media.DrawingContext dc, System.Windows.Media.Pen pen, double x, double y1, double y2, bool snapToPixels)
	{
		if (dc == null || pen == null)
			return;
		x = Snap(x, snapToPixels);
		dc.DrawLine(pen, new System.Windows.Point(x, y1), new System.Windows.Point(x, y2));
	}

	/// <summary>Draws a glyph run so that its alignment box starts at <paramref name="topLeft"/>.</summary>
	public static void DrawText(System.Windows.Media.DrawingContext dc, System.Windows.Media.Brush brush, System.Windows.Media.GlyphRun run, System.Windows.Point topLeft)
	{
		if (dc == null || run == null)
			return;
		var box = run.ComputeAlignmentBox();
		dc.PushTransform(new System.Windows.Media.TranslateTransform(topLeft.X - box.X, topLeft.Y - box.Y));
		try
		{
			dc.DrawGlyphRun(brush, run);
		}
		finally
		{
			dc.Pop();
		}
	}

	public static void DrawHorizontalLine(Avalonia.Media.DrawingContext dc, Avalonia.Media.IPen pen, double x1, double x2, double y, bool snapToPixels)
	{
		if (dc == null || pen == null)
			return;
		y = Snap(y, snapToPixels);
		dc.DrawLine(pen, new Avalonia.Point(x1, y), new Avalonia.Point(x2, y));
	}

	public static void DrawVerticalLine(Avalonia.Media.DrawingContext dc, Avalonia.Media.IPen pen, double x, double y1, double y2, bool snapToPixels)
	{
		if (dc == null || pen == null)
			return;
		x = Snap(x, snapToPixels);
		dc.DrawLine(pen, new Avalonia.Point(x, y1), new Avalonia.Point(x, y2));
	}

	/// <summary>
	/// Draws a glyph run made by a GlyphTextMeasurer (its baseline origin is one ascent below its
	/// top) with its top left corner at <paramref name="topLeft"/>.
	/// </summary>
	public static void DrawRun(Avalonia.Media.DrawingContext dc, Avalonia.Media.IBrush brush, Avalonia.Media.GlyphRun run, Avalonia.Point topLeft)
	{
		if (dc == null || run == null)
			return;
		using (dc.PushTransform(Avalonia.Matrix.CreateTranslation(topLeft.X, topLeft.Y)))
			dc.DrawGlyphRun(brush, run);
	}

	public static void DrawText(Avalonia.Media.DrawingContext dc, Avalonia.Media.IBrush brush, Avalonia.Media.GlyphRun run, Avalonia.Point topLeft)
		=> DrawRun(dc, brush, run, topLeft);
}
