using Avalonia.Media;

/// <summary>
/// Colour and view helpers: colours from hue, saturation and value, and whether a view is in the
/// middle of a text edit.
/// </summary>
public static class ColorMath
{
	/// <summary>The HSV value (brightness) of a colour, from 0 (black) to 1.</summary>
	public static double GetBrightness(Color color) => color.ToHsv().V;

	/// <summary>An opaque colour from hue, saturation and value, each from 0 to 1.</summary>
	public static Color FromHSV(double hue, double saturation, double value) => HsvColor.ToRgb(hue * 360, saturation, value);

	/// <summary>True while the keyboard focus is in a text box inside the view (a cell or name being edited).</summary>
	public static bool IsInEditMode(System.Windows.DependencyObject view)
		=> System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase box && box.IsDescendantOf(view);
}
