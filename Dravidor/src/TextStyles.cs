/*
 * Holds an array of text styles, one per style index, for a target type. A null font size, weight
 * or style leaves the presenting control's own value in use.
 */
using System;
using Avalonia.Media;

public class TextStyles
{
	public readonly Type TargetType;
	public readonly TextStyle[] Styles;

	public TextStyles(Type targetType, params TextStyles.TextStyle[] styles)
	{
		TargetType = targetType;
		Styles = styles;
	}
	public struct TextStyle
	{
		public Typeface Typeface;
		public double? FontSize;
		public FontWeight? FontWeight;
		public FontStyle? FontStyle;
		public bool IsUnderlined;

		public TextStyle(Typeface typeface, double fontSize)
		{
			Typeface = typeface;
			FontSize = fontSize;
		}
	}
}
