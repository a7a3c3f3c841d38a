/*
 * Paints the value strip for a colour given by XY. XY.X times 360 is the hue and 1 - XY.Y is the
 * saturation, while value rises from 0 at the left to 1 at the right. XY is not two-way here; it
 * only triggers a redraw.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GardaTec.Controls
{
	public class VMatrixPresenter : FrameworkElement
	{
		public static readonly DependencyPropertyHandle<Point> XYProperty =
			DependencyPropertyBuilder<Point>.Register<VMatrixPresenter>(nameof(XY), default(Point), PropertyFlags.AffectsRender);

		public Point XY
		{
			get => XYProperty.Get(this);
			set => XYProperty.Set(this, value);
		}

		protected override void OnRender(DrawingContext dc)
		{
			base.OnRender(dc);

			int width = (int)ActualWidth;
			int height = (int)ActualHeight;

			if (width <= 0 || height <= 0)
				return;

			double hue = XY.X * 360;
			double saturation = 1.0 - XY.Y;

			int[] pixels = new int[width];

			for (int x = 0; x < width; x++)
			{
				double value = (double)x / (width - 1);
				Color color = ColorPicker.HsvToColor(hue, saturation, value);
				pixels[x] = (color.R << 16) | (color.G << 8) | color.B;
			}

			// Only one row of pixels is built. Drawing it into the full height stretches that row,
			// so each column is a single colour.
			var bitmap = new WriteableBitmap(width, 1, 96, 96, PixelFormats.Bgr32, null);
			bitmap.WritePixels(new Int32Rect(0, 0, width, 1), pixels, width * 4, 0);

			dc.DrawImage(bitmap, new Rect(0, 0, width, height));
		}
	}
}
