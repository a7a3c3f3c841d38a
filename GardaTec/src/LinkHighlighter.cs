/*
 * Turns reference markers found in an editor line's segments into clickable underlined overlays.
 * BeginLayoutPass returns a per-pass object unless a subclass suppresses layout. For each line,
 * that pass converts each marker's start and end character offsets to pixel positions and builds a
 * LinkLayerElement holding one LinkControl per link, reusing the existing element when its
 * segments are unchanged. A left-button release on a link calls the abstract OnLinkActivated,
 * which CallbackLinkLayout forwards to a delegate for trace links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Editor.Coordinates;

public abstract class LinkHighlighter : ICustomElementSource
{
	protected abstract void OnLinkActivated(ReferenceArgs reference);

	protected virtual bool IsLayoutSuppressed() => false;

	public ILayoutPass BeginLayoutPass(ILayoutContext context)
	{
		// Returning null skips the whole pass, so no link overlays are built while a subclass
		// reports suppression.
		if (IsLayoutSuppressed())
			return null;
		return new LinkLayoutPass(this, context);
	}

	protected LinkHighlighter()
	{
	}

	public struct LinkSegment2
	{
		public readonly int StartX;
		public readonly int EndX;
		public readonly int Y;
		public readonly int Height;
		public readonly ReferenceArgs Token;
		public readonly IBrush Brush;

		public LinkSegment2(int startX, int endX, int y, int height, ReferenceArgs token, IBrush brush)
		{
			// An end before the start is clamped to the start, so the segment gets zero width
			// rather than a negative one.
			if (endX < startX)
				endX = startX;
			StartX = startX;
			EndX = endX;
			Y = y;
			Height = height;
			Token = token;
			Brush = brush;
		}
	}

	class LinkLayoutPass : ILayoutPass, IDisposable
	{
		readonly LinkHighlighter _Owner;
		readonly ILayoutContext _Context;

		public LinkLayoutPass(LinkHighlighter owner, ILayoutContext context)
		{
			_Owner = owner;
			_Context = context;
		}

		public LayoutPassKind Pass => LayoutPassKind.Inline;

		public ILayoutPresenter CreateLineRelatedElement(EditorLineContext line, ILayoutPresenter existing)
		{
			// A line without segments gives null here, which the following check treats as no
			// links.
			var references = line.Line.GetSegments()?.Select(s => s.GetMarker()).OfType<ReferenceArgs>().ToArray();
			if (DataExtensions.IsNullOrEmpty(references))
				return null;

			List<LinkSegment2> segments = null;
			foreach (var reference in DataExtensions.EnsureNotNull(references))
			{
				var start = line.Line.LocateOffset(reference.Start.GetPosition().CharOffset, TextLocationFlags.StickToNext);
				var end = line.Line.LocateOffset(reference.End.GetPosition().CharOffset, TextLocationFlags.None);
				if (start.IsValid() && end.IsValid())
				{
					var startPixels = line.StructuredPositionToPixels(start.Source, start.Position);
					var endPixels = line.StructuredPositionToPixels(end.Source, end.Position);
					// A link is kept only when its start and end give the same Count; any other
					// link is dropped without a segment.
					if (startPixels.Count == endPixels.Count)
					{
						if (segments == null)
							segments = new List<LinkSegment2>();
						// X comes from each end's rounded offset, Y from the start's TotalLength
						// and Height from its Step; the brush is looked up with the reference's
						// Tag as a token type.
						segments.Add(new LinkSegment2(startPixels.RoundedOffset, endPixels.RoundedOffset, startPixels.TotalLength, startPixels.Step, reference, _Context.TryGetBrushForTokenType(new TokenType(reference.Tag))));
					}
				}
			}

			if (segments == null)
				return null;
			// LinkSegment2 is a struct with default field equality, so the old element and its
			// controls are kept only if every field of every segment, Token and Brush included,
			// matches in order.
			if ((existing as LinkLayerElement)?.HasSameSegments(segments) ?? false)
				return existing;
			return new LinkLayerElement(_Owner, line.InteractiveControlsLayer, segments);
		}

		public void Dispose()
		{
		}
	}

	public class LinkLayerElement : IEditorAttachable
	{
		readonly LinkHighlighter _Owner;
		List<LinkSegment2> _Segments;
		readonly LinkCanvas _Canvas;
		readonly LayoutDestination _Destination;

		public LinkLayerElement(LinkHighlighter owner, LayoutDestination destination, List<LinkSegment2> segments)
		{
			_Segments = segments;
			_Canvas = new LinkCanvas();
			// One LinkControl is created per segment, in segment order.
			foreach (var segment in segments)
				_Canvas.AddLink(new LinkControl(this, segment));
			_Owner = owner;
			_Destination = destination;
		}

		public LayoutKind LayoutKind => LayoutKind.InteractiveOverlay;

		public LayoutDestination Destination => _Destination;

		public Control Control => _Canvas;

		public void ArrangeOnLayer(EditorLineContext line, LayerArranger arranger)
		{
			arranger.ApplyLayout(_Canvas, Destination);
		}

		/// <summary>
		/// Takes all the space offered, because LinkCanvas.ArrangeOverride places each link itself
		/// from its segment's pixels.
		/// </summary>
		public Size Measure(Size availableSize) => availableSize;

		public void OnRemovedFromEditor()
		{
		}

		internal bool HasSameSegments(List<LinkSegment2> segments) => _Segments.SequenceEqual(segments);

		class LinkCanvas : PortableSimpleControlWithChildren
		{
			public void AddLink(LinkControl link)
			{
				Children.Add(link);
			}

			protected override Size ArrangeOverride(Size finalSize)
			{
				foreach (var link in Children.OfType<LinkControl>())
				{
					// Each link is arranged at its own segment's rectangle in canvas coordinates,
					// independent of the final size.
					int width = link.Segment.EndX - link.Segment.StartX;
					if (width < 0)
						width = 0;
					link.Arrange(new Rect(link.Segment.StartX, link.Segment.Y, width, link.Segment.Height));
				}
				return base.ArrangeOverride(finalSize);
			}
		}

		class LinkControl : Control
		{
			readonly LinkLayerElement _LinkPresenter;
			public readonly LinkSegment2 Segment;

			public LinkControl(LinkLayerElement linkPresenter, LinkSegment2 segment)
			{
				Cursor = new Cursor(StandardCursorType.Hand);
				_LinkPresenter = linkPresenter;
				Segment = segment;
			}

			public override void Render(DrawingContext dc)
			{
				base.Render(dc);
				double width = Bounds.Width, height = Bounds.Height;
				// The transparent fill makes the whole rectangle hit-testable and shows the hand
				// cursor over it, not only over the underline.
				dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
				// The underline is one pixel thick, drawn half a pixel below the bottom edge in
				// the segment's brush.
				dc.DrawLine(new Pen(Segment.Brush, 1), new Point(0, height + 0.5), new Point(width, height + 0.5));
			}

			protected override void OnPointerReleased(PointerReleasedEventArgs e)
			{
				base.OnPointerReleased(e);
				// Only a release that ends a left-button press activates the link.
				if (e.InitialPressMouseButton != MouseButton.Left)
					return;
				try
				{
					_LinkPresenter._Owner.OnLinkActivated(Segment.Token);
				}
				catch (Exception ex)
				{
					// An exception thrown by the activation handler is reported here instead of
					// propagating out of the pointer event.
					AppHost.ReportException(this, ex);
				}
			}
		}
	}
}

/// <summary>
/// Passes trace-link activations to the callback given at construction; if that callback is null,
/// nothing runs.
/// </summary>
public class CallbackLinkLayout : LinkHighlighter
{
	readonly Action<LinkActivatedEventArgs> _Callback;

	public CallbackLinkLayout(Action<LinkActivatedEventArgs> callback)
	{
		_Callback = callback;
	}

	protected override void OnLinkActivated(ReferenceArgs reference)
	{
		// Only links into a trace reach the callback; other reference kinds are ignored.
		if (reference is TraceLink link)
			_Callback?.Invoke(new LinkActivatedEventArgs(link.GetTarget()));
	}
}

public class LinkActivatedEventArgs : EventArgs
{
	readonly TraceLink.Target _Info;

	public TraceLink.Target Info => _Info;

	public LinkActivatedEventArgs(TraceLink.Target info)
	{
		_Info = info;
	}
}
