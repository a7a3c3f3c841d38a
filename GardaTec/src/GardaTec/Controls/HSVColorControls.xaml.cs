/*
 * Draws a hue and saturation field at full value, rebuilt as a bitmap on each render: hue runs
 * from 0 at the left edge to 360 at the right, and saturation falls from 1 on the top row to 0 on
 * the bottom row.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GardaTec.Controls
{
	public class HSMatrixPresenter : FrameworkElement
	{
		protected override void OnRender(DrawingContext dc)
		{
			base.OnRender(dc);

			int width = (int)ActualWidth;
			int height = (int)ActualHeight;

			if (width <= 0 || height <= 0)
				return;

			int[] pixels = new int[width * height];

			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					double hue = (double)x / (width - 1) * 360;        
					double saturation = 1.0 - (double)y / (height - 1); 

					Color color = ColorPicker.HsvToColor(hue, saturation, 1.0);
					// Puts red in bits 16 to 23, green in 8 to 15 and blue in 0 to 7. A
					// little-endian int laid out this way gives the blue, green, red byte order
					// that Bgr32 reads, and the unused top byte stays zero.
					pixels[y * width + x] = (color.R << 16) | (color.G << 8) | color.B; 
				}
			}

			var bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
			bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);

			dc.DrawImage(bitmap, new Rect(0, 0, width, height));
		}
	}
}
