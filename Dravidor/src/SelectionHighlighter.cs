/*
 * Builds selection highlight elements line by line during the arrange layout pass. BeginLayoutPass
 * creates a pass only for a non-empty selection. The pass maps the selection into a primary and a
 * secondary range and gives each view mode its own SelectionRangeBuilder. Each builder's stage
 * carries over from call to call, moving from None to Started to Finished, so lines must come in
 * document order. When the selected part of a line sits on one sub-line the builder yields one
 * HighlightRectElement; when it wraps, it yields a SelectionSpanElement with one span per
 * sub-line. An equal element passed in as original is returned as is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Dravidor.GUI.Portable.AdvancedEditor;

public partial class SelectionHighlighter : ILayoutPassSource
{
	private partial class SelectionLayoutPass : ILayoutPass, IDisposable
	{
		private TextRange primaryRange;

		private TextRange secondaryRange;

		private readonly EditorView view;

		private readonly ThemeBrushSet themeOverrides;

		private readonly AdvancedEditorTheme theme;

		private readonly int autoScrollDelta;

		private readonly SelectionRangeBuilder primaryBuilder;

		/// <summary>
		/// Created on the first call for a secondary view.
		/// </summary>
		private SelectionRangeBuilder secondaryBuilder;

		public SelectionLayoutPass(TextRange selection, AdvancedEditorTheme theme, int autoScrollDelta, EditorView view, ThemeBrushSet themeOverrides)
		{
			selection = selection.Normalize(view);
			DocumentRangeMapper mapper = view.GetRangeMapper();
			// Without a mapper, or when mapping fails, both views use the normalized selection
			// unchanged.
			if (mapper == null || !mapper.TryMapRange(selection, out this.primaryRange, out this.secondaryRange))
			{
				this.primaryRange = this.secondaryRange = selection;
			}
			this.view = view;
			this.themeOverrides = themeOverrides;
			this.theme = theme;
			this.autoScrollDelta = autoScrollDelta;
			this.primaryBuilder = new SelectionRangeBuilder(this, this.primaryRange);
		}

		private struct LineSpan
		{
			public int LineIndex;

			public double StartX;

			public double EndX;

			public LineSpan(int pos, double start, double width)
			{
				this.LineIndex = pos;
				this.StartX = start;
				// EndX holds the span's width, which Render uses as the rectangle width.
				this.EndX = width;
			}
		}

		private partial class SelectionSpanElement : LayoutElementBase, ILayoutPresenter
		{
			private readonly IBrush highlighter;

			public readonly Rect Area;

			private readonly int lineHeight;

			private readonly LineSpan[] spans;

			public LineSpan[] Spans => this.spans;

			public SelectionSpanElement(ElementLayer destination, IBrush highlighter, Rect primaryRect, LineSpan[] rects, int lineHeight)
				: base(destination)
			{
				this.highlighter = highlighter;
				this.Area = primaryRect;
				this.spans = rects;
				this.lineHeight = lineHeight;
				base.LayoutKind = PresenterKind.Margin;
			}

			/// <summary>The element reaches from the top left of its slot to the far corner of Area.</summary>
			public override Size Measure(Size clientSize) => new Size(this.Area.Right, this.Area.Bottom);

			public override void Render(DrawingContext context)
			{
				LineSpan[] array = this.Spans;
				for (int i = 0; i < array.Length; i++)
				{
					LineSpan span = array[i];
					// Each span is one sub-line tall and is placed down the element by its index.
					context.DrawRectangle(this.highlighter, null, new Rect(span.StartX, span.LineIndex * this.lineHeight, span.EndX, this.lineHeight));
				}
			}

			public override void ArrangeOnLayer(IEditorLineContext source, LayoutSlot layer)
			{
				base.ArrangeOnLayer(source, layer);
			}
		}

		private enum SelectionStage
		{
			None,
			Started,
			Finished
		}

		private class SelectionRangeBuilder
		{
			private readonly EditorView view;

			private readonly TextRange range;

			private readonly int autoScrollDelta;

			private readonly AdvancedEditorTheme theme;

			private readonly ThemeBrushSet themeOverrides;

			private SelectionStage stage;

			/// <summary>
			/// Only the first line seen gets the check for a selection that began above it.
			/// </summary>
			private bool isFirstLine = true;

			public SelectionRangeBuilder(SelectionLayoutPass inlineSelConverter, TextRange selRange)
			{
				this.view = inlineSelConverter.view;
				this.range = selRange;
				this.autoScrollDelta = inlineSelConverter.autoScrollDelta;
				this.theme = inlineSelConverter.theme;
				this.themeOverrides = inlineSelConverter.themeOverrides;
			}

			public ILayoutPresenter CreateElement(IEditorLineContext source, ILayoutPresenter original)
			{
				if (this.stage == SelectionStage.Finished)
				{
					return null;
				}
				if (this.isFirstLine)
				{
					// The selection started before this first line and reaches it, so highlighting
					// starts at the line's beginning.
					if (LineComparer.Compare(this.view, this.range.Start.Line, source.Line) < 0 && LineComparer.Compare(this.view, this.range.End.Line, source.Line) >= 0)
					{
						this.stage = SelectionStage.Started;
					}
					this.isFirstLine = false;
					if (this.autoScrollDelta < 0)
					{
						this.stage = SelectionStage.Started;
					}
				}
				StepRun start;
				StepRun end;
				if (this.stage == SelectionStage.None && source.Line == this.range.Start.Line)
				{
					this.stage = SelectionStage.Started;
					start = source.StructuredPositionToPixels(this.range.Start.Node, this.range.Start.Offset);
				}
				else
				{
					// Nothing is highlighted before the start line.
					if (this.stage != SelectionStage.Started)
					{
						return null;
					}
					start = source.StructuredPositionToPixels(null, 0);
				}
				// With a positive autoScrollDelta the end is never pinned, so each line is
				// highlighted to its end and the builder never reaches Finished.
				if (source.Line == this.range.End.Line && this.autoScrollDelta <= 0)
				{
					end = source.StructuredPositionToPixels(this.range.End.Node, this.range.End.Offset);
					this.stage = SelectionStage.Finished;
				}
				else
				{
					// Runs to the line's last position plus the theme's end-of-line selection
					// width.
					end = source.StructuredPositionToPixels(null, int.MaxValue).Shift(this.theme.EndOfLineSelectionWidth);
				}
				// When start and end sit on the same sub-line with a positive width, one rectangle
				// is made, e.g. offsets 40 and 100 with top 2, TotalLength 16 and Step 16 give
				// Rect(40, 18, 60, 16).
				if (start.Count == end.Count && end.Offset > start.Offset)
				{
					Rect inlineAreaRelativeToLine = source.InlineAreaRelativeToLine;
					Rect rect = new Rect(start.Offset, inlineAreaRelativeToLine.Top + start.TotalLength, end.Offset - start.Offset, start.Step);
					HighlightRectElement highlight = original as HighlightRectElement;
					if (highlight != null && highlight.Area == rect)
					{
						return original;
					}
					return new HighlightRectElement(source.SelectionHighlightLayer, this.themeOverrides.Brush ?? this.theme.TextHighlight, rect)
					{
						LayoutKind = PresenterKind.Margin
					};
				}
				if (end.Count > start.Count)
				{
					SubLineMap subLines = source.SubLines;
					List<LineSpan> list = new List<LineSpan>();
					Rect inlineArea = source.InlineAreaRelativeToLine;
					for (int i = start.Count; i <= end.Count; i++)
					{
						double start2 = ((i == start.Count) ? start.Offset : source.StructuredPositionToPixels(null, 0).Offset);
						double num = ((i == end.Count) ? end.Offset : subLines.ValueAt(i));
						list.Add(new LineSpan(i, start2, num - start2));
					}
					if (original is SelectionSpanElement spanElement && spanElement.Spans.SequenceEqual(list))
					{
						return original;
					}
					return new SelectionSpanElement(source.SelectionHighlightLayer, this.themeOverrides.Brush ?? this.theme.TextHighlight, inlineArea, list.ToArray(), start.Step);
				}
				// An empty or reversed range on one sub-line, and an end on an earlier sub-line
				// than the start, give no element.
				return null;
			}
		}

		public LayoutPassPhase Pass => LayoutPassPhase.Arrange;

		public ILayoutPresenter CreateLineRelatedElement(IEditorLineContext source, ILayoutPresenter original)
		{
			if (source.ViewMode == EditorViewMode.Secondary)
			{
				// Secondary views use the secondary range and their own builder, so the two views'
				// stages do not interfere.
				return (this.secondaryBuilder ?? (this.secondaryBuilder = new SelectionRangeBuilder(this, this.secondaryRange))).CreateElement(source, original);
			}
			return this.primaryBuilder.CreateElement(source, original);
		}

		public void Dispose()
		{
		}
	}

	public ILayoutPass BeginLayoutPass(IEditorViewState ctx)
	{
		if (ctx.SelectionRange.IsNonEmpty())
		{
			return new SelectionLayoutPass(ctx.SelectionRange, ctx.Theme, ctx.AutoScrollDelta, ctx.View, ctx.ThemeOverrides);
		}
		return null;
	}
}
