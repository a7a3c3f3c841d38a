/*
 * A horizontal slider for one fraction, Value, from 0 to 1. It draws a 4-pixel vertical bar at
 * Value times the width. Pressing, dragging with the button down and releasing set Value from the
 * pointer's X, with mouse capture and clamping.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace GardaTec.Controls
{
	public class VCoordinatePresenter : FrameworkElement
	{
		public static readonly DependencyPropertyHandle<double> VProperty =
			DependencyPropertyBuilder<double>.Register<VCoordinatePresenter>(nameof(Value), 0.0, PropertyFlags.BindsTwoWay | PropertyFlags.AffectsRender);

		public double Value
		{
			get => VProperty.Get(this);
			set => VProperty.Set(this, value);
		}

		protected override void OnRender(DrawingContext dc)
		{
			base.OnRender(dc);

			dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

			var pos = Value * ActualWidth;
			// The bar is centred on pos, so at Value 0 or 1 half of its width lies outside the
			// control.
			dc.DrawRectangle(null, new Pen(Brushes.Black, 2), new Rect(pos - 2, 0, 4, ActualHeight));
		}

		private bool _IsMouseDown;

		private void UpdateVFromEvent(MouseEventArgs e)
		{
			var pos = e.GetPosition(this);
			// Only X counts. For example, X = 150 on a 100-wide control clamps to 1, and X = 25
			// gives 0.25.
			Value = Math.Max(0, Math.Min(1, pos.X / ActualWidth));
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			_IsMouseDown = true;
			CaptureMouse();
			UpdateVFromEvent(e);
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
				UpdateVFromEvent(e);
		}
	}
}
