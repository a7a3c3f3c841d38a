/*
 * Draws a black ring at the point XY, which holds fractions from 0 to 1 of the control's width and
 * height. Pressing the mouse captures it and sets XY, moving with the button down keeps setting
 * it, and releasing ends the drag. XY binds two-way and affects rendering, so each change both
 * redraws the ring and flows back to what it is bound to.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace GardaTec.Controls
{
	public class HSVCoordinatePresenter : FrameworkElement
	{
		public static readonly DependencyPropertyHandle<Point> XYProperty =
			DependencyPropertyBuilder<Point>.Register<HSVCoordinatePresenter>(nameof(XY), default(Point), PropertyFlags.BindsTwoWay | PropertyFlags.AffectsRender);

		public Point XY
		{
			get => XYProperty.Get(this);
			set => XYProperty.Set(this, value);
		}

		protected override void OnRender(DrawingContext dc)
		{
			base.OnRender(dc);

			// A transparent fill makes the whole area hit-testable, so a click anywhere starts a
			// drag, not only a click on the ring.
			dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

			var point = new Point(XY.X * ActualWidth, XY.Y * ActualHeight);

			dc.DrawEllipse(
				null,
				new Pen(Brushes.Black, 2),
				point,
				5, 5);
		}

		private bool _IsMouseDown;

		private void UpdateXYFromEvent(MouseEventArgs e)
		{
			var pos = e.GetPosition(this);
			// Clamping keeps a drag outside the captured control on the edge. For example, pos.X =
			// -20 gives x = 0, and pos.X = 250 on a 200-wide control gives x = 1.
			double x = Math.Max(0, Math.Min(1, pos.X / ActualWidth));
			double y = Math.Max(0, Math.Min(1, pos.Y / ActualHeight));
			XY = new Point(x, y);
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			_IsMouseDown = true;
			// Capture keeps move and up events coming while the pointer is outside the control, so
			// the drag still ends in OnMouseUp.
			CaptureMouse();
			UpdateXYFromEvent(e);
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			_IsMouseDown = false;
			ReleaseMouseCapture();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (_IsMouseDown)
				UpdateXYFromEvent(e);
		}
	}
}
