/*
 * Draws an overlay over a base image into a new 96-dpi bitmap the size of the base image, and
 * returns that bitmap.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

public class ImageComposer
{
	public static IImage Compose(IImage baseImage, IImage overlay)
	{
		Size size = baseImage.Size;
		// Sizes are truncated to whole pixels, so 31.7 wide becomes 31. The overlay is drawn
		// second, at the origin and at its own size, so it lies on top and anything past the
		// bitmap size is cut off.
		var pixelSize = new PixelSize((int)size.Width, (int)size.Height);
		var dpi = new Vector(96, 96);
		var bitmap = new RenderTargetBitmap(pixelSize, dpi);
		using (var context = bitmap.CreateDrawingContext())
		{
			context.DrawImage(baseImage, new Rect(size));
			context.DrawImage(overlay, new Rect(overlay.Size));
		}
		return bitmap;
	}
}
