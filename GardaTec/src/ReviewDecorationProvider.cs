using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;

/// <summary>
/// Outlines the text that a change review marked (the TextHighlight spans of inserted, replaced
/// and deleted text) above the text, with the foreground colour of each highlight's kind, so the
/// changed runs stay visible over the selection and the other backgrounds; LayerHighlights fills
/// the same runs below the text. Kinds without a foreground colour get no outline.
/// </summary>
public class ReviewDecorationProvider : ILayoutPassSource
{
	readonly AdvancedEditorPresenter _Editor;
	readonly EnumBrushes<AdvancedTextHighlightKind> _Colors;

	public ReviewDecorationProvider(AdvancedEditorPresenter editor, EnumBrushes<AdvancedTextHighlightKind> colors)
	{
		_Editor = editor;
		_Colors = colors;
	}

	public ILayoutPass BeginLayoutPass(IEditorViewState state) => new LayoutPass(this);

	class LayoutPass : ILayoutPass
	{
		readonly (SourceRange Range, IPen Pen)[] _Ranges;

		public LayoutPass(ReviewDecorationProvider owner)
		{
			_Ranges = LayerHighlights.DocumentHighlights(owner._Editor, kind => owner._Colors?.GetBrushPair(kind).Foreground)
				.Select(r => (r.Range, (IPen)new Pen(r.Brush, 1)))
				.ToArray();
		}

		public LayoutPassPhase Pass => LayoutPassPhase.Arrange;

		public ILayoutPresenter CreateLineRelatedElement(IEditorLineContext context, ILayoutPresenter template)
		{
			var line = context.Line;
			if (line == null || _Ranges.Length == 0)
				return null;

			var segments = new List<LayerHighlights.HighlightLayer.HighlightSegment>();
			IPen pen = null;
			foreach (var (range, rangePen) in _Ranges)
			{
				if (!LayerHighlights.HighlightLayer.TryGetLineSpan(context, range, out double left, out double right) || (int)right <= (int)left)
					continue;
				segments.Add(new LayerHighlights.HighlightLayer.HighlightSegment((int)left, (int)right, null));
				// One line's runs share one outline pen: the first range's kind decides it.
				pen ??= rangePen;
			}

			if (segments.Count == 0)
				return null;
			var area = context.InlineAreaRelativeToLine;
			if (template is LayerHighlights.HighlightLayer existing && existing.Lines.SequenceEqual(segments) && existing.RenderedArea(area))
				return existing;
			return new LayerHighlights.HighlightLayer(context.StaticOverlayLayer, area, segments, true, pen);
		}

		public void Dispose()
		{
		}
	}
}
