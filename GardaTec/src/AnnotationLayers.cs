/*
 * Adds debugger decorations to editor lines through two element sources. BreakpointLayerProvider
 * gives a line with a breakpoint a clickable label. The label shows either the breakpoint's path,
 * which leads to the Breakpoints tool window, or its file:line location, which opens that line in
 * the editor. InlineAnnotationLayerProvider places a line's side tag, found through the document
 * resolver, just right of the line's text, and skips the whole pass when the layout context has a
 * line-linked overlay. For each line, a provider's pass returns null for no element, reuses the
 * existing element while it still matches, or builds a new one.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations;
using Dravidor.IDE.GUI.Debugging;
using Dravidor.IDE.GUI.ToolWindows;
using DravidorDevTools.Debugging;

/// <summary>
/// Pairs the text a label shows and a symbol kind with the action that a click on the label runs.
/// </summary>
public abstract class LineAction
{
	public abstract string DisplayText { get; }
	public abstract DravidorDevTools.Tools.GeneralizedSymbolType SymbolKind { get; }
	public abstract void Activate();

	public class TextLineAction : LineAction
	{
		public readonly string Text;
		readonly Action _gotoAction;
		public TextLineAction(string text, Action gotoAction)
		{
			Text = text;
			_gotoAction = gotoAction;
		}
		public override string DisplayText => Text;
		public override DravidorDevTools.Tools.GeneralizedSymbolType SymbolKind => DravidorDevTools.Tools.GeneralizedSymbolType.File;
		public override void Activate()
		{
			// Activating does nothing when the action was created without a goto delegate.
			_gotoAction?.Invoke();
		}
	}

	public class LocationLineAction : LineAction
	{
		DebuggerSourceLocation _location;
		readonly Action _gotoAction;
		public LocationLineAction(DebuggerSourceLocation location, Action gotoAction)
		{
			_location = location;
			_gotoAction = gotoAction;
		}
		public override string DisplayText => $"{_location.File.FileName}:{_location.OneBasedLine}";
		public override DravidorDevTools.Tools.GeneralizedSymbolType SymbolKind => DravidorDevTools.Tools.GeneralizedSymbolType.BreakOrTracePoint;
		public override void Activate()
		{
			_gotoAction?.Invoke();
		}
	}
}

class BreakpointLayerProvider : ICustomElementSource
{
	AdvancedEditorPresenter _editor;
	readonly MainController _controller;
	const double LeftMarginLength = 5;

	public BreakpointLayerProvider(AdvancedEditorPresenter editor, MainController controller)
	{
		_editor = editor;
		_controller = controller;
	}

	public ILayoutPass BeginLayoutPass(ILayoutContext overallResults)
	{
		return new BreakpointLayoutPass(this, overallResults);
	}

	/// <summary>The text of a line action, shown in the button of a code annotation label; a click runs the action.</summary>
	class LineActionContent : TextBlock, IClickHandler
	{
		readonly LineAction _Action;

		public LineActionContent(LineAction action)
		{
			_Action = action;
			// A null action leaves the label text null.
			Text = action?.DisplayText;
		}

		public void HandleClickOrThrow() => _Action?.Activate();
	}

	/// <summary>A trailing note whose content reacts to clicks.</summary>
	internal class ClickableTrailingAnnotation : TrailingCodeAnnotation, IClickableAnnotation
	{
		readonly AnnotationContent _Content;

		public ClickableTrailingAnnotation(AnnotationContent content)
		{
			_Content = content;
			Icon = content.Icon;
			Summary = content.Summary;
		}

		/// <summary>
		/// The cast throws if the content does not implement IClickableAnnotation;
		/// TrailingAnnotationElement builds this wrapper only after checking that it does.
		/// </summary>
		public void OnClick() => ((IClickableAnnotation)_Content).OnClick();
	}

	/// <summary>
	/// Measure reserves no width, so placement comes from PerformFinalAdjustments. That method uses
	/// the arranger stored by ArrangeOnLayer, so ArrangeOnLayer must run first or the stored
	/// arranger is still null.
	/// </summary>
	public class DisassemblyAnnotationElement : ILayoutElement, ILayoutElementArrange, ILayoutElementCleanup
	{
		SimpleCodeAnnotationLabel _label;
		LayerArranger _positioner;
		public readonly IElementSourceOwner Anchor;
		readonly LayoutDestination _destination;
		readonly LineAction _action;

		public DisassemblyAnnotationElement(LayoutDestination destination, LineAction action)
		{
			_label = new SimpleCodeAnnotationLabel(new LineActionContent(action));
			_destination = destination;
			_action = action;
		}

		/// <summary>
		/// Scales the label's font size to 90 percent, so a 12-point label gives 10.8.
		/// </summary>
		public double LabelFontSize => _label.FontSize * 0.9;

		public Control Control => _label;

		public LayoutKind LayoutKind => LayoutKind.InteractiveControls;

		public LayoutDestination Destination => _destination;

		public LineAction Action => _action;

		public void ArrangeOnLayer(EditorLineContext lms, LayerArranger layerArea)
		{
			_positioner = layerArea;
		}

		public Size Measure(Size constraint)
		{
			// The height is the font size plus 2, so size 13 gives a height of 15.
			return new Size(0, _label.FontSize + 2);
		}

		public void PerformFinalAdjustments(EditorLineContext lineMetrics)
		{
			// The label box starts where the line's non-whitespace text starts, so it lines up
			// with the code's indentation; the left edge is truncated to a whole pixel.
			double left = lineMetrics.NonWhitespaceTextAreaRelativeToLine.Left;
			_positioner.GetPixelPerfectCodeElementBoxBounds((int) left).ApplyLayout(_label, Destination);
		}

		public void OnRemovedFromEditor()
		{
		}
	}

	private class BreakpointLayoutPass : ILayoutPass, IDisposable
	{
		BreakpointLayerProvider _layer;
		ILayoutContext _overallResults;
		public BreakpointLayoutPass(BreakpointLayerProvider layer, ILayoutContext overallResults)
		{
			_layer = layer;
			_overallResults = overallResults;
		}

		public LayoutPassKind Pass => LayoutPassKind.MainText;

		public ILayoutPresenter? CreateLineRelatedElement(EditorLineContext rl, ILayoutPresenter? existingElement)
		{
			DebugExpressionHelper.DocumentPosition position = DebugExpressionHelper.GetPosition(rl.Line);
			// A line without a breakpoint gets no element, and any element it had before is
			// dropped.
			if (!(position.FindBreakpoint() is BreakpointInfo breakpoint))
				return null;
			
			LineAction? action = null;
			string path = breakpoint.Path;
			// A breakpoint with a path and address zero gets a text action that calls the tool
			// windows for the Breakpoints window with VisibilityMode.Visible. Otherwise, a valid
			// location at offset zero gets a location action that opens the file at the zero-based
			// line. Any other breakpoint gets no action and so no element.
			if(path != null && breakpoint.Address == 0)
				action = new LineAction.TextLineAction(path,  () => _layer._controller.toolWindows.GetDebugModel(DebugToolWindowType.Breakpoints, VisibilityMode.Visible));
			else if(breakpoint.Location.IsValid && breakpoint.Offset == 0)
				action = new LineAction.LocationLineAction(breakpoint.Location, () => _layer._controller.Open(breakpoint.Location.File, breakpoint.Location.ZeroBasedLine, -1, null, false));

			if (action != null)
			{
				// The existing element is reused only when its display text equals the new
				// action's. A reused element keeps its earlier action object, not the one just
				// built.
				if (!(existingElement is DisassemblyAnnotationElement element) || element.Action?.DisplayText != action.DisplayText)
					element = new DisassemblyAnnotationElement(rl.InteractiveControlsLayer, action);

				return element;
			}
			return null;
		}
		
		public void Dispose()
		{
		}
	}
}

class InlineAnnotationLayerProvider : ICustomElementSource
{
	AdvancedEditorPresenter _editor;
	IDocumentResolver3 _resolver;
	const double LeftMarginLength = 5;

	public InlineAnnotationLayerProvider(AdvancedEditorPresenter editor, IDocumentResolver3 resolver)
	{
		_editor = editor;
		_resolver = resolver;
	}

	public ILayoutPass BeginLayoutPass(ILayoutContext overallResults)
	{
		// With a line-linked overlay present, no trailing annotations are laid out in this pass.
		if (overallResults.HasLineLinkedOverlay)
			return null;
		return new TrailingAnnotationLayoutPass(this, overallResults);
	}

	public class TrailingAnnotationElement : ILayoutElement, ILayoutElementArrange
	{
		public readonly AnnotationContent Annotation;
		double _horizontalOffset;
		readonly LayoutDestination _destination;
		readonly Control _control;

		public TrailingAnnotationElement(AdvancedEditorPresenter parentEditor, LayoutDestination destination, AnnotationContent annotation)
		{
			_destination = destination;
			// A clickable annotation is wrapped so clicks reach it; any other annotation gets a
			// plain trailing annotation with the same icon and summary.
			var control = new SimpleCodeAnnotationLabel(new TrailingCodeAnnotationContent(annotation is IClickableAnnotation ? new BreakpointLayerProvider.ClickableTrailingAnnotation(annotation) : new TrailingCodeAnnotation { Icon = annotation.Icon, Summary = annotation.Summary }));
			// The label takes the editor's font, so it matches the code text beside it.
			parentEditor.CopyParentFontTo(control);
			_control = control;
			Annotation = annotation;
		}
		public LayoutKind LayoutKind => LayoutKind.TracepointsAndTemporaryBreakpoints;
		public double HorizontalOffset
		{
			get => _horizontalOffset;
			set => _horizontalOffset = value;
		}
		public LayoutDestination Destination => _destination;
		public Control Control => _control;
		public void ArrangeOnLayer(EditorLineContext lms, LayerArranger layerArea)
		{
			var constraint = layerArea.ArrangeRect;
			// The label's width is what remains of the arrange area right of the offset, never
			// less than zero.
			double width = constraint.Width - HorizontalOffset;
			if (width < 0)
				width = 0;
			// The free height is the extra height of the line's entire area over its inline area;
			// it is zero when the inline area is taller.
			double free = Math.Max(0, lms.EntireAreaRelativeToLine.Height - lms.InlineAreaRelativeToLine.Height);

			double height = Math.Round(Control.DesiredSize.Height);
			// The label is centred vertically within the inline part of the line. With an arrange
			// height of 20, free height 4, label height 14 and inline top 2, the offset is
			// (20-4-14)/2-1+2 = 2.
			double toCenter = (constraint.Height - free - height) / 2 - 1 + lms.InlineAreaRelativeToLine.Top;
			new LayerArranger(new Rect(constraint.Left + HorizontalOffset, constraint.Top + toCenter, width, height)).ApplyLayout(Control, this.Destination);
		}
		public Size Measure(Size constraint)
		{
			// Measuring with no bounds gives the label its natural size, which the layout then
			// uses as is.
			Control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return Control.DesiredSize;
		}
		public void OnRemovedFromEditor()
		{
		}
	}

	private class TrailingAnnotationLayoutPass : ILayoutPass, IDisposable
	{
		InlineAnnotationLayerProvider _layer;
		ILayoutContext _overallResults;
		public TrailingAnnotationLayoutPass(InlineAnnotationLayerProvider layer, ILayoutContext overallResults)
		{
			_layer = layer;
			_overallResults = overallResults;
		}

		public LayoutPassKind Pass => LayoutPassKind.Decorations;

		public ILayoutPresenter? CreateLineRelatedElement(EditorLineContext line, ILayoutPresenter? existingElement)
		{
			// Only lines that implement IDebugLine can carry a side tag.
			if (!(line.Line is IDebugLine debugLine))
				return null;

			BreakpointStateSummary summary = _layer._resolver.Find(debugLine);
			AnnotationContent annotation = summary.SideTag;
			// A line gets an element only when its side tag exists and reports itself visible.
			if (annotation != null && annotation.IsVisible())
			{
				// The label starts 5 pixels past the end of the line's non-whitespace text, so
				// text ending at 120 places it at 125.
				double rightAlignedLeft = line.NonWhitespaceTextAreaRelativeToLine.Right + LeftMarginLength;

				TrailingAnnotationElement element = existingElement as TrailingAnnotationElement;
				// The existing element is reused only for the very same annotation instance. The
				// offset is set again on every pass, because the line's text may have moved.
				if (!ReferenceEquals(element?.Annotation, annotation))
					element = new TrailingAnnotationElement(_layer._editor, line.InteractiveControlsLayer, annotation);

				element.HorizontalOffset = rightAlignedLeft;

				return element;
			}

			return null;
		}

		public void Dispose()
		{

		}
	}
}
