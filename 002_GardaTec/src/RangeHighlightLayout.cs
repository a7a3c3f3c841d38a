using System;
using System.Windows;
using System.Windows.Media;
using DravidorDevTools.Tokenizer;

/// <summary>
/// Highlights the build-message range on debug lines; clicking it goes to the message location.
/// </summary>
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
			if (!(line.Line is IDebugLine debugLine))
				return null;
			var message = _Decorator.TryGetLineInfo(debugLine.GetLineNumber()).Message;
			// Lines without a message, or with a zero-length range, get no highlight.
			if (message.Length <= 0)
				return null;
			return CreateHighlight(line, existing, message);
		}

		ILayoutPresenter CreateHighlight(EditorLineContext line, ILayoutPresenter existing, BuildMessage message)
		{
			var startMarker = line.Line.LocateOffset(message.Offset, TextLocationFlags.None);
			int startX = (int)line.StructuredPositionToPixels((IOutlineDataSource)startMarker.Source, startMarker.Position).X;
			var endMarker = line.Line.LocateOffset(message.Offset + message.Length, TextLocationFlags.None);
			int endX = (int)line.StructuredPositionToPixels((IOutlineDataSource)endMarker.Source, endMarker.Position).X;
			var inlineArea = line.InlineAreaRelativeToLine;
			// Height follows the inline area, so the highlight covers the text row only.
			var bounds = new Rect(startX, inlineArea.Top, endX - startX, inlineArea.Height);

			if (existing is ControlLayoutElement<RangeHighlightControl> element)
			{
				// An existing highlight with the same bounds is reused; a change in severity
				// colour alone does not replace it.
				if (element.Control is RangeHighlightControl control && control.Bounds == bounds)
					return existing;
			}

			Color? color = null;
			if (message.Severity == BuildMessageSeverity.Warning)
				color = _Decorator.TokenColors?.GetTokenColor(StatusTokenType.Warning);
			else if (message.Severity == BuildMessageSeverity.Error)
				color = _Decorator.TokenColors?.GetTokenColor(StatusTokenType.Error);

			Brush brush;
			// Warnings and errors take the token colour when one is available; otherwise the
			// decorator foreground is used.
			if (color.HasValue)
				brush = new SolidColorBrush(color.Value);
			else
				brush = _Decorator.Foreground;

			var highlight = new RangeHighlightControl(bounds, brush, (sender, e) => _Decorator.GoToLocation(message.Location));
			return new ControlLayoutElement<RangeHighlightControl>(line.InteractiveControlsLayer, highlight, LayoutKind.InteractiveOverlay);
		}

		public void Dispose()
		{
		}
	}
}
