using System.Windows;
using System.Windows.Media;

/// <summary>
/// Lays out text in the font of a graph control (the system message font when the control is not a
/// WPF control) as WPF glyph runs, with the advance width of each character.
/// </summary>
public class ControlMetrics
{
	readonly GlyphTypeface _Typeface;
	readonly double _FontSize;

	public ControlMetrics(object control)
	{
		var wpfControl = control as System.Windows.Controls.Control;
		_FontSize = wpfControl?.FontSize ?? SystemFonts.MessageFontSize;
		var typeface = new Typeface(wpfControl?.FontFamily ?? SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
		typeface.TryGetGlyphTypeface(out _Typeface);
	}

	/// <summary>
	/// The size of the control's text, which the axis labels are laid out with.
	/// </summary>
	public double ControlTextLineHeight => _FontSize;

	/// <summary>
	/// A glyph run of the text with its baseline one ascent below the origin; widths receives the
	/// advance of each character. Null for an empty text or when the font has no glyph data.
	/// </summary>
	public GlyphRun CreateGlyphRun(string text, out double[] widths)
	{
		text = text ?? "";
		widths = new double[text.Length];
		if (text.Length == 0 || _Typeface == null)
			return null;
		var indices = new ushort[text.Length];
		for (int i = 0; i < text.Length; i++)
		{
			_Typeface.CharacterToGlyphMap.TryGetValue(text[i], out indices[i]);
			widths[i] = _Typeface.AdvanceWidths[indices[i]] * _FontSize;
		}
		return new GlyphRun(_Typeface, 0, false, _FontSize, 1.0f, indices, new Point(0, _Typeface.Baseline * _FontSize), widths, null, text.ToCharArray(), null, null, null, null);
	}

	public GlyphRun MakeGlyphRun(string text, out double[] widths) => CreateGlyphRun(text, out widths);
}
