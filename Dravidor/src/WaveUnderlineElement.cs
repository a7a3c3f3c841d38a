/*
 * Draws wavy underlines under one line, each WaveSegment with its own x range and brush. Each
 * segment is stroked as a chain of Bezier curves that alternate between a baseline at the bottom
 * and a crest waveHeight above it, clipped to the segment's range.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

public class WaveUnderlineElement : LayoutElementBase, ILayoutPresenter
{
	public struct WaveSegment
	{
		public readonly int StartX;

		public readonly int EndX;

		public readonly IBrush Brush;

		public WaveSegment(int from, int to, IBrush brush)
		{
			this.StartX = from;
			this.EndX = to;
			this.Brush = brush;
		}
	}

	private readonly int height;

	private readonly int waveLength;

	private readonly int waveHeight;

	private readonly int paddingBottom;

	private readonly WaveSegment[] segments;

	public WaveUnderlineElement(ElementLayer destination, int height, IEnumerable<WaveSegment> runs, int waveLength, int waveHeight, int paddingBottom)
		: base(destination)
	{
		this.height = height;
		this.waveLength = waveLength;
		this.waveHeight = waveHeight;
		this.paddingBottom = paddingBottom;
		this.segments = runs.ToArray();
		base.LayoutKind = PresenterKind.Margin;
	}

	public override Avalonia.Size Measure(Avalonia.Size clientSize)
	{
		// Width comes from the last segment's EndX alone, and is 0 when there are no segments.
		return new Avalonia.Size(segments.LastOrDefault().EndX, this.height + this.paddingBottom);
	}

	public override void Render(DrawingContext context)
	{
		WaveSegment[] array = this.segments;
		for (int i = 0; i < array.Length; i++)
		{
			WaveSegment vf = array[i];
			if (vf.Brush == null || vf.EndX <= vf.StartX)
			{
				continue;
			}
			Pen pen = new Pen(vf.Brush);
			// The clip cuts off the last curve where it runs past EndX, and it is popped in
			// finally even if drawing throws.
			DrawingContext.PushedState pushedState = context.PushClip(new Rect(vf.StartX, 0.0, vf.EndX - vf.StartX, this.height + this.paddingBottom));
			try
			{
				List<PathSegment> list = new List<PathSegment>();
				double baselineY = this.height + this.paddingBottom;
				double crestY = this.height - this.waveHeight + this.paddingBottom;
				bool flag = false;
				// This is integer division, so an odd waveLength of 5 places the handles 2 pixels
				// from each curve end.
				double handleOffset = this.waveLength / 2;
				int curveEndX = vf.StartX + this.waveLength;
				while (true)
				{
					double curveEndY = (flag ? baselineY : crestY);
					list.Add(new BezierSegment
					{
						Point1 = new Point(curveEndX - this.waveLength + handleOffset, flag ? crestY : baselineY),
						Point2 = new Point(curveEndX - handleOffset, curveEndY),
						Point3 = new Point(curveEndX, curveEndY),
						IsStroked = true
					});
					// The check comes after the add, so there is always at least one curve, e.g.
					// StartX 0, EndX 10 and waveLength 4 add curves ending at 4, 8 and 12.
					if (curveEndX > vf.EndX)
					{
						break;
					}
					flag = !flag;
					curveEndX += this.waveLength;
				}
				PathGeometry value = new PathGeometry
				{
					Figures = 
					{
						new PathFigure
						{
							// The wave starts on the baseline, so the first curve rises to the
							// crest.
							StartPoint = new Point(vf.StartX, baselineY),
							Segments = new PathSegments(list),
							IsClosed = false
						}
					}
				};
				context.DrawGeometry(null, pen, value);
			}
			finally
			{
				pushedState.Dispose();
			}
		}
	}

	public override void ArrangeOnLayer(IEditorLineContext source, LayoutSlot layer)
	{
		base.ArrangeOnLayer(source, layer);
	}

	public bool SegmentsEqual(List<WaveSegment> runs)
	{
		// Compares segment by segment using WaveSegment's default field-wise equality.
		return Enumerable.SequenceEqual(this.segments, runs);
	}
}
