/*
 * Draws a clickable frame around the source range that a build message on each editor line points
 * to. Each layout pass asks the decorator for the line's message, skips lines whose message has no
 * range, converts the range's start and end character indexes to pixel positions, and returns an
 * overlay element, reusing the existing one if its area is unchanged. The frame's color follows
 * the message severity through the decorator's token colors, falling back to its foreground brush.
 * A left click inside the frame asks the decorator to go to the message location.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Parsing.BuildLog;
using DravidorDevTools.Tokenizer;

public class RangeHighlightLayout : ICustomElementSource
{
	readonly ILineDecorator _Decorator;

	public RangeHighlightLayout(ILineDecorator decorator)
	{
		_Decorator = decorator;
	}

	public ILayoutPass BeginLayoutPass(ILayoutContext context) => new RangeLayoutPass(this, _Decorator, context);

	class RangeLayoutPass : ILayoutPass, IDisposable
	{
		readonly RangeHighlightLayout _Owner;
		readonly ILineDecorator _Decorator;
		readonly ILayoutContext _Context;

		public RangeLayoutPass(RangeHighlightLayout owner, ILineDecorator decorator, ILayoutContext context)
		{
			_Owner = owner;
			_Decorator = decorator;
			_Context = context;
		}

		public LayoutPassKind Pass => LayoutPassKind.Inline;

		public ILayoutPresenter CreateLineRelatedElement(EditorLineContext line, ILayoutPresenter existing)
		{
			if (line.Line == null)
				return null;
			var message = _Decorator.TryGetLineInfo(line.Line.Index).Message;
			// A zero or negative length means the message marks no range in the line, so no
			// overlay is made.
			if (message.LengthOfLocationInSource <= 0)
				return null;
			return CreateHighlight(line, existing, message);
		}

		ILayoutPresenter CreateHighlight(EditorLineContext line, ILayoutPresenter existing, BuildMessage message)
		{
			var startMarker = line.Line.LocateOffset(message.IndexOfLocationInSource, TextLocationFlags.None);
			int startX = line.StructuredPositionToPixels(startMarker.Source, startMarker.Position).RoundedOffset;
			var endMarker = line.Line.LocateOffset(message.IndexOfLocationInSource + message.LengthOfLocationInSource, TextLocationFlags.None);
			int endX = line.StructuredPositionToPixels(endMarker.Source, endMarker.Position).RoundedOffset;
			var inlineArea = line.InlineAreaRelativeToLine;
			// The box spans the full inline height from the start pixel to the end pixel; for
			// example, start 40 and end 100 give a rect at x 40 with width 60.
			var bounds = new Rect(startX, inlineArea.Top, endX - startX, inlineArea.Height);

			// Reuse compares only the area, so a message whose severity changes but keeps the same
			// range keeps the old control and brush.
			if (existing is ControlLayoutElement<RangeHighlightControl> element)
			{
				if (element.Control is RangeHighlightControl control && control.Area == bounds)
					return existing;
			}

			// The token color is a WPF color and is copied channel by channel into an Avalonia
			// color below.
			System.Windows.Media.Color? color = null;
			if (message.Severity == BuildMessageSeverity.Warning)
				color = _Decorator.TokenColors?.GetTokenColor(StatusTokenType.Warning);
			else if (message.Severity == BuildMessageSeverity.Error)
				color = _Decorator.TokenColors?.GetTokenColor(StatusTokenType.Error);

			IBrush brush;
			if (color.HasValue)
				brush = new SolidColorBrush(Color.FromArgb(color.Value.A, color.Value.R, color.Value.G, color.Value.B));
			else
				brush = _Decorator.Foreground;

			// The handler captures this message, so a click goes to the location of the message
			// the control was built for.
			var highlight = new RangeHighlightControl(bounds, brush, (sender, e) => _Decorator.GoToLocation(message.Location));
			return new ControlLayoutElement<RangeHighlightControl>(line.InteractiveControlsLayer, highlight, LayoutKind.InteractiveOverlay);
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Covers the line and draws a frame around the message's range in it; a click inside the
	/// range runs the handler (goes to the message's location).
	/// </summary>
	class RangeHighlightControl : Control
	{
		readonly IBrush _Brush;
		readonly EventHandler<PointerReleasedEventArgs> _Clicked;

		public RangeHighlightControl(Rect area, IBrush brush, EventHandler<PointerReleasedEventArgs> clicked)
		{
			Area = area;
			_Brush = brush;
			_Clicked = clicked;
		}

		/// <summary>The range, relative to the line.</summary>
		public Rect Area { get; }

		public override void Render(DrawingContext context)
		{
			base.Render(context);
			// The transparent fill makes the range hit-testable, not only its frame.
			context.DrawRectangle(Brushes.Transparent, _Brush == null ? null : new Pen(_Brush, 1), Area.Deflate(0.5));
		}

		protected override void OnPointerMoved(PointerEventArgs e)
		{
			base.OnPointerMoved(e);
			// The hand cursor shows only while the pointer is inside Area, not over the rest of
			// the control.
			Cursor = Area.Contains(e.GetPosition(this)) ? new Cursor(StandardCursorType.Hand) : null;
		}

		protected override void OnPointerReleased(PointerReleasedEventArgs e)
		{
			base.OnPointerReleased(e);
			if (e.InitialPressMouseButton == MouseButton.Left && Area.Contains(e.GetPosition(this)))
			{
				// Marking the event handled keeps it from reaching further handlers once the click
				// is taken.
				e.Handled = true;
				_Clicked?.Invoke(this, e);
			}
		}
	}
}
