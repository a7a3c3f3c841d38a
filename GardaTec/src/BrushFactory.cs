/*
 * Turns hex color text into WPF colors and solid brushes; the theme classes call CreateBrush on
 * string literals to build each default brush.
 */
using System;
using System.Windows.Media;

static class BrushFactory
{
    public static Color ParseHexColor(this string text)
    {
        // Leading '#' characters are stripped; null stays null, so both length checks fail and the
        // ArgumentException is thrown.
        text =  text?.TrimStart('#');
        if (text?.Length == 6)
            return Color.FromRgb(byte.Parse(text.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier), byte.Parse(text.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier), byte.Parse(text.Substring(4,2), System.Globalization.NumberStyles.AllowHexSpecifier));
        // Eight digits are read alpha first, then red, green, blue; a non-hex digit makes
        // byte.Parse throw instead.
        if (text?.Length == 8)
            return Color.FromArgb(byte.Parse(text.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier), byte.Parse(text.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier), 
                byte.Parse(text.Substring(4, 2), System.Globalization.NumberStyles.AllowHexSpecifier),
                byte.Parse(text.Substring(6, 2), System.Globalization.NumberStyles.AllowHexSpecifier));
        throw new ArgumentException("Invalid color: " + text);
    }

    public static SolidColorBrush CreateBrush(this string text) => new SolidColorBrush(text.ParseHexColor());
}
