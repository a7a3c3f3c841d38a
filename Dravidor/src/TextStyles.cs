using System;
using Avalonia.Media;

public class TextStyles
{
	public readonly Type TargetType;
	/// <summary>
	/// Indexed by a style number. A missing index yields a default TextStyle.
	/// </summary>
	public readonly TextStyle[] Styles;

	public TextStyles(Type a2, params TextStyles.TextStyle[] a3)
	{
		TargetType = a2;
		Styles = a3;
	}
	public struct TextStyle
	{
		public Typeface Typeface;
		public double? FontSize;
		public FontWeight? FontWeight;
		public FontStyle? FontStyle;
		public bool IsUnderlined;

		public TextStyle(Typeface a2, double a3)
		{
			Typeface = a2;
			FontSize = a3;
		}
	}
}
