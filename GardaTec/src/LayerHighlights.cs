using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;

/// <summary>
/// Paints the text highlights attached to the editor's document (the TextHighlight spans a
/// change review puts on inserted, replaced and deleted text) behind the text: each highlight
/// takes the background brush of its kind from the highlight colours; kinds without a
/// background are not painted. Its line elements, HighlightLayer, are also used by other sources
/// (the debugger's current line, the terminal's search matches and cell backgrounds, the build
/// log's search results).
/// </summary>
public class LayerHighlights : ILayoutPassSource
{
	readonly AdvancedEditorPresenter _Editor;
	readonly EnumBrushes<AdvancedTextHighlightKind> _Colors;

	public LayerHighlights(AdvancedEditorPresenter editor, EnumBrushes<AdvancedTextHighlightKind> colors)
	{
		_Editor = editor;
		_Colors = colors;
	}

	public ILayoutPass BeginLayoutPass(IEditorViewState state) => new LayoutPass(this);

	/// <summary>The valid ranges of the text highlights on the editor's document, each with the brush of its kind (kinds without one are left out).</summary>
	internal static (SourceRange Range, IBrush Brush)[] DocumentHighlights(AdvancedEditorPresenter editor, Func<AdvancedTextHighlightKind, IBrush> brushOf)
	{
		var document = editor.Document as EditorDocument5;
		return (document?.GetAnchorOwners() ?? Enumerable.Empty<object>())
			.OfType<TextHighlight>()
			.Distinct()
			.Select(h => (Range: h.Range, Brush: brushOf(h.Kind)))
			.Where(r => r.Range.IsValid && r.Brush != null)
			.ToArray();
	}

	/// <summary>
	/// A pass reads the highlights once (their anchors follow the edits) and gives each laid-out
	/// line the parts of them that fall on it.
	/// </summary>
	class LayoutPass : ILayoutPass
	{
		readonly (SourceRange Range, IBrush Brush)[] _Ranges;

		public LayoutPass(LayerHighlights owner)
		{
			_Ranges = DocumentHighlights(owner._Editor, kind => owner._Colors?.GetBrushPair(kind).Background);
		}

		public LayoutPassPhase Pass => LayoutPassPhase.Arrange;

		public ILayoutPresenter CreateLineRelatedElement(IEditorLineContext context, ILayoutPresenter template)
		{
			var line = context.Line;
			if (line == null || _Ranges.Length == 0)
				return null;

			List<HighlightLayer.HighlightSegment> segments = null;
			foreach (var (range, brush) in _Ranges)
			{
				if (!HighlightLayer.TryGetLineSpan(context, range, out double left, out double right) || (int)right <= (int)left)
					continue;
				(segments ??= new List<HighlightLayer.HighlightSegment>()).Add(new HighlightLayer.HighlightSegment((int)left, (int)right, brush));
			}

			if (segments == null)
				return null;
			var area = context.InlineAreaRelativeToLine;
			if (template is HighlightLayer existing && existing.Lines.SequenceEqual(segments) && existing.RenderedArea(area))
				return existing;
			return new HighlightLayer(context.BelowSelectionHighlightLayer, area, segments, false, null);
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// The highlighted runs of one line: filled rectangles from Start to End (pixels from the
	/// line start) over the height of the line's area, optionally framed with a pen. A source
	/// keeps the element of the previous pass when Lines and the area are unchanged.
	/// </summary>
	public class HighlightLayer : LayoutElementBase, ILayoutPresenter
	{
		readonly Rect _Area;
		readonly HighlightSegment[] _Segments;
		readonly bool _RoundedCorners;
		readonly IPen _Frame;

		/// <summary>One highlighted run: pixels from Start (inclusive) to End (exclusive), and its brush.</summary>
		public readonly struct HighlightSegment : IEquatable<HighlightSegment>
		{
			public readonly int Start;
			public readonly int End;
			public readonly IBrush Brush;

			public HighlightSegment(int start, int end, IBrush brush)
			{
				Start = start;
				End = end;
				Brush = brush;
			}

			public int Width => Math.Max(0, End - Start);

			public bool Equals(HighlightSegment other) => Start == other.Start && End == other.End && Equals(Brush, other.Brush);
			public override bool Equals(object obj) => obj is HighlightSegment other && Equals(other);
			public override int GetHashCode() => HashCode.Combine(Start, End);
			public override string ToString() => $"[{Start}, {End})";
		}

		/// <param name="destination">The layer the runs are drawn on (below the selection, or the debugger's layer).</param>
		/// <param name="area">The line's area that the runs span vertically (relative to the line).</param>
		/// <param name="segments">The runs.</param>
		/// <param name="roundedCorners">Whether the rectangles get rounded corners.</param>
		/// <param name="frame">A pen that outlines every run, or null.</param>
		public HighlightLayer(ElementLayer destination, Rect area, IEnumerable<HighlightSegment> segments, bool roundedCorners, IPen frame)
			: base(destination)
		{
			_Area = area;
			_Segments = segments?.ToArray() ?? Array.Empty<HighlightSegment>();
			_RoundedCorners = roundedCorners;
			_Frame = frame;
		}

		/// <summary>
		/// The pixels (from the line start) between which the range lies on the context's line, false
		/// when the range is not on that line. A range that starts on an earlier line is painted from
		/// the line start; one that ends on a later line runs to the end of the text. A range that
		/// ends at column 0 of the line gives right == left.
		/// </summary>
		public static bool TryGetLineSpan(IEditorLineContext context, SourceRange range, out double left, out double right)
		{
			int index = context.Line.Index;
			left = right = 0;
			if (range.InclusiveStart.Line > index || range.ExclusiveEnd.Line < index)
				return false;
			int startColumn = range.InclusiveStart.Line == index ? range.InclusiveStart.CharOffset : 0;
			int endColumn = range.ExclusiveEnd.Line == index ? range.ExclusiveEnd.CharOffset : int.MaxValue;
			left = context.StructuredPositionToPixels(null, startColumn).Offset;
			right = context.StructuredPositionToPixels(null, endColumn).Offset;
			return true;
		}

		public IReadOnlyList<HighlightSegment> Lines => _Segments;

		/// <summary>True when the element was laid out for this area, so it can be kept as it is.</summary>
		public bool RenderedArea(Rect area) => _Area == area;

		public override Size Measure(Size clientSize)
		{
			double right = _Area.Left;
			foreach (var segment in _Segments)
				right = Math.Max(right, segment.End);
			return new Size(Math.Max(0, right), _Area.Bottom);
		}

		public override void Render(DrawingContext context)
		{
			double radius = _RoundedCorners ? Math.Min(3, _Area.Height / 4) : 0;
			foreach (var segment in _Segments)
			{
				if (segment.Width == 0)
					continue;
				var rect = new Rect(segment.Start, _Area.Top, segment.Width, _Area.Height);
				if (radius > 0)
					context.DrawRectangle(segment.Brush, _Frame, rect, radius, radius);
				else
					context.DrawRectangle(segment.Brush, _Frame, rect);
			}
		}
	}
}
