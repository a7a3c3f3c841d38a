/*
 * Builds per-line background highlight elements for the text editor's layout passes.
 * HighlightLayerBase starts a LayoutPass whose CreateLineRelatedElement turns a line's first
 * TextMarker annotation, its HighlightMarker ranges and its token markers into pixel ranges, then
 * returns one HighlightRenderElement or reuses the existing one. StaticHighlightLayer switches
 * that base to full-line mode with a faded foreground brush. RangeHighlightLayerBase sweeps
 * document range sources sorted by start line and paints whole lines covered by an open range.
 * Both passes only carry state from one line to the next inside a single pass object.
 */
using DravidorDevTools.Core.Coordinates;
using DravidorDevTools.Core.Interfaces;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Implementation;
using DravidorDevTools.Editor.Interfaces;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.AdvancedEditor;
using System;
using System.Collections.Generic;
using System.Linq;

public class HighlightLayerBase : ILayoutPassSource
{
	public class HighlightRenderElement : LayoutElementBase, ILayoutPresenter
	{
		/// <summary>
		/// Copied into an array by the constructor, so later changes to the caller's list do not
		/// alter a built element; compared by HasSameRanges and by the passes to decide reuse.
		/// </summary>
		public readonly HighlightRange[] Ranges;
		readonly Rect Rect;
		readonly bool TopPenAligned;
		readonly Pen OptionalPen;

		public HighlightRenderElement(ElementLayer Layer, Rect Rect, IEnumerable<HighlightRange> Ranges, bool TopPenAligned, Pen OptionalPen = null)
			: base(Layer)
		{
			this.Ranges = Ranges.ToArray();
			LayoutKind = PresenterKind.Margin;
			this.Rect = Rect;
			this.TopPenAligned = TopPenAligned;
			this.OptionalPen = OptionalPen;
		}

		public override void ArrangeOnLayer(IEditorLineContext Pass, LayoutSlot Handle)
		{
			base.ArrangeOnLayer(Pass, Handle);
		}

		/// <summary>
		/// Horizontal pixel span from Start to End, relative to the line, plus its fill brush; the
		/// passes compare these field by field through default struct equality.
		/// </summary>
		public struct HighlightRange
		{
			public readonly int Start;
			public readonly int End;
			public readonly IBrush Brush;

			public HighlightRange(int Start, int End, IBrush Brush)
			{
				this.Start = Start;
				this.End = End;
				this.Brush = Brush;
			}
			public override string ToString() => $"{Start}..{End}/{Brush}";
		}

		public bool HasSameRanges(List<HighlightRange> Ranges) => this.Ranges.SequenceEqual(Ranges);
	}

	readonly AdvancedEditorPresenter TextEditor;
	readonly EnumBrushes<AdvancedTextHighlightKind> Highlights;
	protected bool isFullLine;
	public HighlightLayerBase(AdvancedEditorPresenter TextEditor, EnumBrushes<AdvancedTextHighlightKind> Highlights)
	{
		this.TextEditor = TextEditor;
		this.Highlights = Highlights;
	}

	public ILayoutPass BeginLayoutPass(IEditorViewState Args)
	{
		return new LayoutPass(this, Args.View, TextEditor, Args.Theme);
	}

	protected virtual bool ShouldHighlight(AdvancedTextHighlightKind Kind) => true;

	protected virtual ElementLayer SelectLayer(IEditorLineContext LineParameters) => LineParameters.BelowSelectionHighlightLayer;

	/// <summary>
	/// Holds one layout pass; StaleBrush is fixed at construction, so theme or foreground changes
	/// only apply from the next pass.
	/// </summary>
	class LayoutPass : ILayoutPass, IDisposable
	{
		readonly HighlightLayerBase Provider;
		readonly EditorView View;
		readonly IBrush StaleBrush;
		public LayoutPassPhase Pass => LayoutPassPhase.Arrange;

		public LayoutPass(HighlightLayerBase Provider, EditorView View, AdvancedEditorPresenter TextEditor, AdvancedEditorTheme Theme)
		{
			this.Provider = Provider;
			this.View = View;
			if (Provider.isFullLine)
			{
				// The faded brush exists only in full-line mode with a solid foreground; otherwise
				// StaleBrush stays null and kind brushes are used.
				var color = (TextEditor.Foreground as SolidColorBrush)?.Color;
				if (color != null)
				{
					var rgb = color.Value;
					// StaleLineOpacity is read as a percentage, for example 40 gives alpha 40 *
					// 255 / 100 = 102, keeping the foreground's RGB.
					StaleBrush = new SolidColorBrush(Color.FromArgb((byte)(Theme.StaleLineOpacity * 255 / 100.0), rgb.R, rgb.G, rgb.B));
				}
			}
		}

		/// <summary>
		/// Yields markers first, then tokens, skipping kinds the provider filters out and kinds
		/// with no background brush; a null sequence yields nothing.
		/// </summary>
		IEnumerable<HighlightSegment> EnumRangesOfInterest(TextLine Line, IEnumerable<HighlightMarker> Markers, IEnumerable<TokenMarker> Tokens)
		{
			foreach (var marker in Markers.EnsureNotNull())
			{
				if (!Provider.ShouldHighlight(marker.GetKind()))
					continue;
				var brush = Provider.Highlights.GetBrushPair(marker.GetKind()).Background;
				if (brush == null)
					continue;
				// A missing start or end becomes a default LinePosition, whose line will not match
				// the current line, so the range extends to that side of the line.
				var begin = marker.GetStart()?.ToLinePosition() ?? default;
				var end = marker.GetEnd()?.ToLinePosition() ?? default;
				yield return new HighlightSegment(brush, begin, end);
			}
			foreach (var token in Tokens.EnsureNotNull())
			{
				var marker = token.GetMarker() as TextMarker;
				if (marker == null || !Provider.ShouldHighlight(marker.GetKind()))
					continue;
				var brush = Provider.Highlights.GetBrushPair(marker.GetKind()).Background;
				if (brush == null)
					continue;
				// Token spans begin at offset 0 of the start span and end after the full length of
				// the end span, or at offset 0 when that span is null.
				var begin = new LinePosition(Line, token.GetStartSpan(), 0);
				var end = new LinePosition(Line, token.GetEndSpan(), token.GetEndSpan()?.GetLength() ?? 0);
				yield return new HighlightSegment(brush, begin, end);
			}
		}
		
		public ILayoutPresenter CreateLineRelatedElement(IEditorLineContext LineParameters, ILayoutPresenter ExistingFrame)
		{
			// Full-line highlights are not produced in Metrics view mode.
			if (Provider.isFullLine && LineParameters.ViewMode == EditorViewMode.Metrics)
				return null;
			var line = LineParameters.Line;
			// Only the first TextMarker annotation on the line sets the whole-line range; any
			// others are ignored.
			var snapshot = line?.GetAnnotations(true)?.OfType<TextMarker>().FirstOrDefault();
			List<HighlightRenderElement.HighlightRange> h1 = null;
			if (snapshot != null && Provider.ShouldHighlight(snapshot.GetKind()))
			{
				// In full-line mode StaleBrush, when present, replaces the kind's own brush.
				var brush = StaleBrush ?? Provider.Highlights.GetBrushPair(snapshot.GetKind()).Background;
				if (brush != null)
				{
					if (Provider.isFullLine)
					{
						// Full-line mode spans only the non-whitespace text, while inline mode
						// spans the inline area.
						var r = LineParameters.NonWhitespaceTextAreaRelativeToLine;
						h1 = new List<HighlightRenderElement.HighlightRange> { new HighlightRenderElement.HighlightRange((int)r.Left, (int)r.Right, brush) };
					}
					else
					{
						var r = LineParameters.InlineAreaRelativeToLine;
						h1 = new List<HighlightRenderElement.HighlightRange> { new HighlightRenderElement.HighlightRange((int)r.Left, (int)r.Right, brush) };
					}
				}
			}

			if (LineParameters.Line is StructuredLine ill2)
			{
				// Distinct keeps a marker that spans several ranges of this line from being
				// painted twice.
				var highlightMarkers = ill2.GetRanges()?.Select(r => r.GetSource()).OfType<HighlightMarker>().Distinct();
				var dependencies = (ill2 as TokenizedLine)?.GetTokens();

				if (highlightMarkers != null || dependencies != null)
				{
					foreach (var rk in EnumRangesOfInterest(LineParameters.Line, highlightMarkers, dependencies))
					{
						var begin = rk.Start;
						var end = rk.End;

						double lb, le;

						// A segment starting on an earlier line is clamped to the line start
						// through the null span with offset 0.
						if (begin.Line == LineParameters.Line)
							lb = LineParameters.StructuredPositionToPixels(begin.Span, begin.Offset).PixelsFromLineStart;
						else
							lb = LineParameters.StructuredPositionToPixels(null, 0).PixelsFromLineStart;

						// A segment ending on a later line uses offset int.MaxValue to reach the
						// line's end.
						if (end.Line == LineParameters.Line)
							le = LineParameters.StructuredPositionToPixels(end.Span, end.Offset).PixelsFromLineStart;
						else
							le = LineParameters.StructuredPositionToPixels(null, int.MaxValue).PixelsFromLineStart;

						if (h1 == null)
							h1 = new List<HighlightRenderElement.HighlightRange>();
						h1.Add(new HighlightRenderElement.HighlightRange((int)lb, (int)le, StaleBrush ?? rk.Brush));
					}
				}
			}
			if (h1 != null)
			{
				var rect = LineParameters.InlineAreaRelativeToLine;
				var existing = ExistingFrame as HighlightRenderElement;
				// The old element is reused only if its ranges match one by one and IsInvalidated
				// accepts the current rect; otherwise a new element is built.
				if (existing != null && existing.Ranges.SequenceEqual(h1) && existing.IsInvalidated(rect))
					return ExistingFrame;
				else
					return new HighlightRenderElement(Provider.SelectLayer(LineParameters), rect, h1, Provider.isFullLine, null);
			}

			return null;
		}

		public void Dispose()
		{
		}

		struct HighlightSegment
		{
			public readonly IBrush Brush;
			public LinePosition Start, End;
			public HighlightSegment(IBrush Brush, LinePosition Start, LinePosition End)
			{
				this.Brush = Brush;
				this.Start = Start;
				this.End = End;
			}
		}
	}
}
/// <summary>
/// Full-line variant showing only Declaration and Definition markers, drawn on the static overlay
/// layer with the faded stale brush when the foreground is a solid color.
/// </summary>
public class StaticHighlightLayer : HighlightLayerBase
{
	public StaticHighlightLayer(AdvancedEditorPresenter TextEditor, EnumBrushes<AdvancedTextHighlightKind> Highlights) : base(TextEditor, Highlights)
	{
		isFullLine = true;
	}

	protected override ElementLayer SelectLayer(IEditorLineContext LineParameters) => LineParameters.StaticOverlayLayer;

	protected override bool ShouldHighlight(AdvancedTextHighlightKind Kind)
	{
		return Kind == AdvancedTextHighlightKind.Declaration || Kind == AdvancedTextHighlightKind.Definition;
	}
}

public class RangeHighlightLayerBase : ILayoutPassSource
{
	readonly EnumBrushes<AdvancedTextHighlightKind> Highlights;
	readonly RangeSourceProvider DocumentAccess;
	protected bool useFullLine;
	public RangeHighlightLayerBase(EnumBrushes<AdvancedTextHighlightKind> Highlights, RangeSourceProvider DocumentAccess)
	{
		this.Highlights = Highlights;
		this.DocumentAccess = DocumentAccess;
	}

	public ILayoutPass BeginLayoutPass(IEditorViewState Args)
	{
		return new RangeLayoutPass(this, Args.View, Args.Theme);
	}

	protected virtual bool ShouldHighlight(AdvancedTextHighlightKind Kind) => true;

	protected virtual ElementLayer SelectLayer(IEditorLineContext LineParameters) => LineParameters.BelowSelectionHighlightLayer;

	/// <summary>
	/// Pairs a range source with its converted SourceRange; a missing start or end becomes
	/// SourceCoordinates.Invalid and is judged by Range.IsValid.
	/// </summary>
	class RangeEntry
	{
		public readonly SourceRange Range;
		public readonly RangeSource Source;

		public RangeEntry(RangeSource Source)
		{
			Range = new SourceRange
			(
				Source.GetStart()?.ToSourceCoordinates() ?? SourceCoordinates.Invalid,
				Source.GetEnd()?.ToSourceCoordinates() ?? SourceCoordinates.Invalid
			);
			this.Source = Source;
		}

		public bool IsValid => Range.IsValid;
	}

	class RangeLayoutPass : ILayoutPass, IDisposable
	{
		readonly RangeHighlightLayerBase Provider;
		readonly EditorView View;

		/// <summary>
		/// Valid entries sorted by start line, read once per pass; NextMarkerIndex only moves
		/// forward, so lines must be requested in document order.
		/// </summary>
		readonly RangeEntry[] Markers;
		int NextMarkerIndex;
		public LayoutPassPhase Pass => LayoutPassPhase.Arrange;

		/// <summary>
		/// Ranges whose start has been reached and whose end line is not before the current line.
		/// </summary>
		List<RangeEntry> ContainingMarkers = new List<RangeEntry>();
		public RangeLayoutPass(RangeHighlightLayerBase Provider, EditorView View, AdvancedEditorTheme Theme)
		{
			this.Provider = Provider;
			this.View = View;

			Markers = Provider.DocumentAccess
				.GetRangeSources()
				.Select(m => new RangeEntry(m))
				.Where(m => m.IsValid)
				.OrderBy(m => m.Range.InclusiveStart.Line)
				.ToArray();
		}

		public ILayoutPresenter CreateLineRelatedElement(IEditorLineContext LineParameters, ILayoutPresenter ExistingFrame)
		{
			// True when at least one range opens on this line while none was open, so the top is
			// not extended upward.
			bool first = false;
			while (NextMarkerIndex < Markers.Length && (LineComparer.CompareLineOrder(View, (TextLine)Markers[NextMarkerIndex].Source.GetStart().GetLine(), LineParameters.Line) <= 0))
			{
				if (ContainingMarkers.Count == 0)
					first = true;
				ContainingMarkers.Add(Markers[NextMarkerIndex++]);
			}

			// The index steps back after each removal so the element shifted into slot i is still
			// checked.
			for (int i = 0; i < ContainingMarkers.Count; i++)
			{
				if (LineComparer.CompareLineOrder(View, (TextLine)ContainingMarkers[i].Source.GetEnd().GetLine(), LineParameters.Line) < 0)
					ContainingMarkers.RemoveAt(i--);
			}

			if (ContainingMarkers.Count > 0)
			{
				// The most recently opened range picks the brush, so a nested range paints over
				// its enclosing one.
				var kindId = Provider.Highlights.GetBrushPair(ContainingMarkers.Last().Source.GetKind());
				var brush = kindId.Background;
				if (brush != null)
				{
					var rect = LineParameters.InlineAreaRelativeToLine;

					if (!first)
					{
						var entire = LineParameters.EntireAreaRelativeToLine;
						// On continuation lines the rect grows up by the gap between the entire
						// area and the inline area and moves to 0,0, joining the fill with the
						// line above; for example an inline top of 4 over an entire top of 0 adds
						// 4 pixels.
						if (entire.Top <= rect.Top)
						{
							var ascender = (int)(rect.Top - entire.Top);
							rect = new Rect(0, 0, rect.Width, rect.Height + ascender);
						}
					}

					var segment = new HighlightLayerBase.HighlightRenderElement.HighlightRange((int)rect.Left, (int)rect.Right, brush);
					var existing = ExistingFrame as HighlightLayerBase.HighlightRenderElement;

					if (existing != null && existing.Ranges.Length == 1 && existing.Ranges[0].Equals(segment) && existing.IsInvalidated(rect))
						return ExistingFrame;
					else
						return new HighlightLayerBase.HighlightRenderElement(Provider.SelectLayer(LineParameters), rect, new[] { segment }, Provider.useFullLine, null);
				}
			}
			return null;
		}

		public void Dispose()
		{
		}
	}
}
