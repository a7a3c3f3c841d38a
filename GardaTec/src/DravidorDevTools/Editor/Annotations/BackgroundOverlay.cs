using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace DravidorDevTools.Editor.Annotations
{
	/// <summary>
	/// The underlines of one laid-out line (the build errors and warnings under its text): a wavy
	/// line under each run, in the run's brush, drawn on the line's overlay layer. A source keeps
	/// the element of the previous pass when the runs are the same (TryReuse).
	/// </summary>
	public class BackgroundOverlay : LayoutElementBase
	{
		/// <summary>One underlined run: pixels from Start to End from the line start, and its brush.</summary>
		public readonly struct OverlayRange : IEquatable<OverlayRange>
		{
			public readonly int Start;
			public readonly int End;
			public readonly IBrush Brush;

			public OverlayRange(int start, int end, IBrush brush)
			{
				Start = start;
				End = end;
				Brush = brush;
			}

			public bool Equals(OverlayRange other) => Start == other.Start && End == other.End && Equals(Brush, other.Brush);
			public override bool Equals(object obj) => obj is OverlayRange other && Equals(other);
			public override int GetHashCode() => HashCode.Combine(Start, End);
		}

		readonly int _Baseline;
		readonly int _WaveHeight;
		readonly int _WaveStep;
		readonly int _Thickness;
		OverlayRange[] _Ranges;

		/// <param name="destination">The layer the underlines are drawn on.</param>
		/// <param name="baseline">Where the underlines end (pixels from the top of the line): the bottom of the text.</param>
		/// <param name="waveHeight">The height of the waves, in pixels.</param>
		/// <param name="waveStep">The width of half a wave, in pixels.</param>
		/// <param name="thickness">The width of the pen.</param>
		public BackgroundOverlay(ElementLayer destination, int baseline, IEnumerable<OverlayRange> ranges, int waveHeight, int waveStep, int thickness)
			: base(destination)
		{
			_Baseline = baseline;
			_Ranges = ranges?.ToArray() ?? Array.Empty<OverlayRange>();
			_WaveHeight = waveHeight;
			_WaveStep = Math.Max(1, waveStep);
			_Thickness = thickness;
		}

		/// <summary>True when the element already shows these runs, so it can be kept for the new pass.</summary>
		public bool TryReuse(IEnumerable<OverlayRange> ranges) => _Ranges.SequenceEqual(ranges ?? Array.Empty<OverlayRange>());

		public override Size Measure(Size clientSize)
		{
			int right = _Ranges.Length == 0 ? 0 : _Ranges.Max(r => r.End);
			return new Size(right, _Baseline + _Thickness);
		}

		public override void Render(DrawingContext context)
		{
			double top = _Baseline - _WaveHeight;
			foreach (var range in _Ranges)
			{
				if (range.End <= range.Start || range.Brush == null)
					continue;
				var geometry = new StreamGeometry();
				using (var g = geometry.Open())
				{
					// A zigzag between the baseline and the wave top, one half wave per step.
					bool up = true;
					g.BeginFigure(new Point(range.Start, _Baseline), false);
					for (int x = range.Start + _WaveStep; ; x += _WaveStep)
					{
						int end = Math.Min(x, range.End);
						g.LineTo(new Point(end, up ? top : _Baseline));
						up = !up;
						if (end == range.End)
							break;
					}
					g.EndFigure(false);
				}
				context.DrawGeometry(null, new Pen(range.Brush, _Thickness), geometry);
			}
		}
	}
}
