/*
 * Pairs an image with an optional square display size and a name, and builds an Image control from
 * it. A size of zero or less is treated as unset. Width and Height then fall back to the image's
 * own size, or to 0 when there is no image.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

public struct ImageIcon
{
	public readonly IImage source;
	public readonly string name;
	public int? size;

	public int Width => size ?? (int)(source?.Size.Width ?? 0);
	public int Height => size ?? (int)(source?.Size.Height ?? 0);

	public ImageIcon(string uri) : this(new Bitmap(AssetLoader.Open(new Uri(uri, UriKind.Absolute))), null, uri)
	{
		name = uri;
	}

	public ImageIcon(IImage source, int? size = null, string name = null)
	{
		this.source = source;
		this.name = name;
		if (size <= 0)
			size = null;
		this.size = size;
	}

	public bool HasSource => source != null;

	public Image CreateControl()
	{
		if (!HasSource)
			return null;

		var image = new Image { Source = source };
		if (size.HasValue)
			image.Width = image.Height = size.Value;
		return image;
	}

	public override string ToString() => source?.ToString() ?? "(empty)";
}
