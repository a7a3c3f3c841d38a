using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;

/// <summary>
/// Paints the highlights of one TextHighlightSet (the ranges an augmentation provider marked in a
/// document) behind the text of the editor: each highlight takes the background brush of its kind
/// from the theme's highlight colours; kinds without a background are not painted. Added to the
/// editor with AddCustomElementSource; the owner asks the editor to lay out again when the set changes.
/// </summary>
public class HighlightElementSource : ILayoutPassSource
{
	readonly EnumBrushes<AdvancedTextHighlightKind> _Brushes;
	readonly TextHighlightSet _Highlights;

	public HighlightElementSource(EnumBrushes<AdvancedTextHighlightKind> brushes, TextHighlightSet highlights)
	{
		_Brushes = brushes;
		_Highlights = highlights;
	}

	public ILayoutPass BeginLayoutPass(IEditorViewState state) => new LayoutPass(this);

	/// <summary>
	/// One pass takes a snapshot of the highlights (their anchors follow edits, so the ranges are
	/// read once per pass) and gives each laid-out line the parts of them that fall on it.
	/// </summary>
	class LayoutPass : ILayoutPass
	{
		readonly HighlightElementSource _Owner;
		readonly (SourceRange Range, IBrush Brush)[] _Ranges;

		public LayoutPass(HighlightElementSource owner)
		{
			_Owner = owner;
			_Ranges = owner._Highlights.Highlights
				.OfType<TextHighlightSet.TextHighlight>()
				.Select(h => (Range: h.Range, Brush: owner._Brushes?.GetBrushPair(h.HighlightKind).Background))
				.Where(r => r.Range.IsValid && r.Brush != null)
				.ToArray();
		}

		public LayoutPassPhase Pass => LayoutPassPhase.Arrange;

		public ILayoutPresenter CreateLineRelatedElement(IEditorLineContext context, ILayoutPresenter template)
		{
			var line = context.Line;
			if (line == null || _Ranges.Length == 0)
				return null;

			var area = context.InlineAreaRelativeToLine;
			List<SpanRect> spans = null;
			foreach (var (range, brush) in _Ranges)
			{
				if (!LayerHighlights.HighlightLayer.TryGetLineSpan(context, range, out double left, out double right) || right <= left)
					continue;
				spans ??= new List<SpanRect>();
				spans.Add(new SpanRect(new Rect(left, area.Top, right - left, area.Height), brush));
			}

			if (spans == null)
				return null;
			// The element of the previous pass is kept when it paints exactly the same.
			if (template is SpansElement existing && existing.Spans.SequenceEqual(spans))
				return existing;
			return new SpansElement(context.BelowSelectionHighlightLayer, spans.ToArray());
		}

		public void Dispose()
		{
		}
	}

	readonly struct SpanRect : IEquatable<SpanRect>
	{
		public readonly Rect Area;
		public readonly IBrush Brush;

		public SpanRect(Rect area, IBrush brush)
		{
			Area = area;
			Brush = brush;
		}

		public bool Equals(SpanRect other) => Area == other.Area && ReferenceEquals(Brush, other.Brush);
		public override bool Equals(object obj) => obj is SpanRect other && Equals(other);
		public override int GetHashCode() => Area.GetHashCode();
	}

	/// <summary>The filled rectangles of the highlights on one line.</summary>
	class SpansElement : LayoutElementBase, ILayoutPresenter
	{
		public readonly SpanRect[] Spans;

		public SpansElement(ElementLayer destination, SpanRect[] spans)
			: base(destination)
		{
			Spans = spans;
		}

		public override Size Measure(Size clientSize)
		{
			double right = 0, bottom = 0;
			foreach (var span in Spans)
			{
				right = Math.Max(right, span.Area.Right);
				bottom = Math.Max(bottom, span.Area.Bottom);
			}
			return new Size(right, bottom);
		}

		public override void Render(DrawingContext context)
		{
			foreach (var span in Spans)
				context.DrawRectangle(span.Brush, null, span.Area);
		}
	}
}
