/*
 * Finds the screen holding a window's center and returns that screen's full bounds.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;

public static class WindowScreenHelper
{
	public static PixelRect? GetScreenBounds(Window window)
	{
		// The center must fall in a screen's working area, not its full bounds. A null window, a
		// non-Window top level, or a center outside every working area gives null.
		var screen = window?.Screens.All.FirstOrDefault(s => s.WorkingArea.Contains(
			window.PointToScreen(new Point(window.Bounds.Width / 2, window.Bounds.Height / 2))));
		if (screen == null)
			return null;
		return screen.Bounds;
	}

	public static PixelRect? GetScreenBoundsForVisual(Visual visual)
	{
		return GetScreenBounds(TopLevel.GetTopLevel(visual) as Window);
	}
}
