/*
 * Defines the bordered control that holds the content of an expression popup and takes its
 * background, text and border colours from the debugger tooltip theme, whose fields default to
 * white, black and gray.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GardaTec.Debugging.Watch
{
	public class FloatingDebugExpressionBorder : UserControl
	{
		readonly IDisposable _ThemeHandle;

		public FloatingDebugExpressionBorder()
		{
			// Theme handle is kept for the control's lifetime; the handler re-applies colours
			// whenever the theme changes.
			_ThemeHandle = KeyboardHelper.SubscribeLightTheme<DebuggerTooltipTheme>(this, Handler);
		}

		protected override Size MeasureOverride(Size constraint)
		{
			return base.MeasureOverride(constraint);
		}


		/// <summary>
		/// Also fixes the border and padding at one pixel, so each theme change resets any
		/// thickness set elsewhere.
		/// </summary>
		private void Handler(DebuggerTooltipTheme theme)
		{
			Background = theme.Background;
			Foreground = theme.Foreground;
			BorderBrush = theme.Border;
			BorderThickness = new Thickness(1);
			Padding = new Thickness(1);
		}
	}

	[ViewerTheme("Debugger\\Tooltips")]
	public class DebuggerTooltipTheme
	{
		public Brush Background = Brushes.White;
		public Brush Foreground = Brushes.Black;
		public Brush Border = Brushes.Gray;
	}
}
