using System;
using Avalonia;
using Avalonia.Media;
using DravidorDevTools.Debugging;
using GardaTec.Debugging;

/// <summary>
/// Draws the glyphs of the debugger margin in a square of the given size whose top-left corner is
/// given: the breakpoint circle, the tracepoint diamond and the execution arrow. The theme's
/// colours are WPF brushes (the theme file fills them); ToBrush gives their Avalonia form.
/// </summary>
public static class LineStateGlyph
{
	/// <summary>
	/// An enabled, tracing or hit breakpoint is a filled circle (hit adds a ring, tracing a light
	/// centre); a disabled one is a ring; a pending one is faint; an error is a ring with a stroke
	/// through it.
	/// </summary>
	public static void DrawBreakpoint(DrawingContext context, ObservableBreakpointState state, Point topLeft, double size, IPen ring, IBrush fill)
	{
		if (state == ObservableBreakpointState.None || size <= 0)
			return;
		double r = size / 2.0;
		var center = new Point(topLeft.X + r, topLeft.Y + r);
		ring ??= fill == null ? null : new Pen(fill, 2);
		switch (state)
		{
			case ObservableBreakpointState.Disabled:
			case ObservableBreakpointState.Untrace:
				context.DrawEllipse(null, ring, center, r - 1, r - 1);
				break;
			case ObservableBreakpointState.Pending:
				using (context.PushOpacity(0.5))
					context.DrawEllipse(fill, null, center, r, r);
				break;
			case ObservableBreakpointState.Error:
				context.DrawEllipse(null, ring, center, r - 1, r - 1);
				if (ring != null)
					context.DrawLine(ring, new Point(center.X - r * 0.6, center.Y + r * 0.6), new Point(center.X + r * 0.6, center.Y - r * 0.6));
				break;
			case ObservableBreakpointState.Trace:
				context.DrawEllipse(fill, null, center, r, r);
				context.DrawEllipse(Brushes.White, null, center, r / 3.0, r / 3.0);
				break;
			case ObservableBreakpointState.Hit:
				context.DrawEllipse(fill, ring, center, r - 1, r - 1);
				break;
			default:
				context.DrawEllipse(fill, null, center, r, r);
				break;
		}
	}

	/// <summary>An enabled tracepoint is a filled diamond, a disabled one its outline.</summary>
	public static void DrawTracepoint(DrawingContext context, ObservableTracepointState state, Point topLeft, double size, IPen outline, IBrush fill)
	{
		if (state == ObservableTracepointState.None || size <= 0)
			return;
		double r = size / 2.0;
		var geometry = new StreamGeometry();
		using (var g = geometry.Open())
		{
			g.BeginFigure(new Point(topLeft.X + r, topLeft.Y), true);
			g.LineTo(new Point(topLeft.X + size, topLeft.Y + r));
			g.LineTo(new Point(topLeft.X + r, topLeft.Y + size));
			g.LineTo(new Point(topLeft.X, topLeft.Y + r));
			g.EndFigure(true);
		}
		outline ??= fill == null ? null : new Pen(fill, 2);
		if (state == ObservableTracepointState.Disabled)
			context.DrawGeometry(null, outline, geometry);
		else
			context.DrawGeometry(fill, null, geometry);
	}

	/// <summary>
	/// The arrow that marks where execution is (or was, or where a frame's call returns), in the
	/// theme's colour for that state.
	/// </summary>
	public static void DrawExecutionState(DrawingContext context, ObservableLineExecutionState state, Point topLeft, double size, IPen border, DebuggerElementsTheme theme)
	{
		if (state == ObservableLineExecutionState.None || size <= 0)
			return;
		var fill = ToBrush(GetArrowBrush(state, theme)) ?? Brushes.Yellow;
		var geometry = new StreamGeometry();
		using (var g = geometry.Open())
		{
			// A right-pointing arrow: a shaft half the glyph high and a head over the right half.
			double top = topLeft.Y, left = topLeft.X, mid = top + size / 2.0;
			g.BeginFigure(new Point(left, top + size * 0.3), true);
			g.LineTo(new Point(left + size * 0.5, top + size * 0.3));
			g.LineTo(new Point(left + size * 0.5, top));
			g.LineTo(new Point(left + size, mid));
			g.LineTo(new Point(left + size * 0.5, top + size));
			g.LineTo(new Point(left + size * 0.5, top + size * 0.7));
			g.LineTo(new Point(left, top + size * 0.7));
			g.EndFigure(true);
		}
		context.DrawGeometry(fill, border, geometry);
	}

	/// <summary>The theme colour of the arrow of each kind of execution point.</summary>
	public static System.Windows.Media.Brush GetArrowBrush(ObservableLineExecutionState state, DebuggerElementsTheme theme)
	{
		if (theme == null)
			return null;
		switch (state)
		{
			case ObservableLineExecutionState.ActiveLine:
			case ObservableLineExecutionState.CurrentStatement:
			case ObservableLineExecutionState.HasCurrentExecutionPoint:
			case ObservableLineExecutionState.CurrentIPPointer:
			case ObservableLineExecutionState.CurrentPhysical:
				return theme.ActiveLineArrow;
			case ObservableLineExecutionState.ReplayedLine:
			case ObservableLineExecutionState.ReplayedStatement:
			case ObservableLineExecutionState.HistoricalStatement:
				return theme.ReplayedLineArrow;
			case ObservableLineExecutionState.TemporaryStopLine:
				return theme.TemporaryStopArrow;
			case ObservableLineExecutionState.ParentFrame:
			case ObservableLineExecutionState.StackFrame:
			case ObservableLineExecutionState.SelectedFrame:
			case ObservableLineExecutionState.HasCallerPoint:
			case ObservableLineExecutionState.CallIPPointer:
			case ObservableLineExecutionState.CalledInstructionPointer:
				return theme.ParentFrameArrow;
			default:
				return theme.OtherThreadArrow;
		}
	}

	/// <summary>The Avalonia form of a theme brush: solid colours keep their colour and opacity; other brushes give null.</summary>
	public static IBrush ToBrush(System.Windows.Media.Brush brush)
	{
		if (brush is System.Windows.Media.SolidColorBrush solid)
		{
			var c = solid.Color;
			return new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B), solid.Opacity);
		}
		return null;
	}
}
