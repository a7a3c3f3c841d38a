/*
 * Builds glyph runs in the editor's font and derives line height and character widths from the
 * font metrics. Each character maps straight to one glyph with no shaping. Each advance is scaled
 * to the font size and rounded to a whole pixel, and the width properties measure a single
 * character once and cache it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Dravidor.GUI.Portable.Abstractions;

public class GlyphTextMeasurer
{
	private readonly double m_FontSize;
	public readonly int LineHeight;
	private IGlyphTypeface m_GlyphTypeface;
	private double? m_MonospaceWidth;
	private double? m_SpaceWidth;

	public GlyphTextMeasurer(PortableSimpleControl control)
	{
		var typeface = new Typeface(control.FontFamily, control.FontStyle, control.FontWeight, control.FontStretch);
		m_GlyphTypeface = typeface.GlyphTypeface;
		m_FontSize = control.FontSize;
		var metrics = m_GlyphTypeface.Metrics;
		// For example, Descent − Ascent + LineGap of 2400 units on a 2048-unit em at size 14 gives
		// 14 × 1.172 ≈ 16.4, so LineHeight is 16.
		double lineSpacing = (double)(metrics.Descent - metrics.Ascent + metrics.LineGap) / metrics.DesignEmHeight;
		LineHeight = (int)Math.Round(m_FontSize * lineSpacing);
	}

	private static IReadOnlyList<GlyphInfo> CreateGlyphInfos(ushort[] glyphs, double fontSize, IGlyphTypeface typeface)
	{
		int[] advances = typeface.GetGlyphAdvances(glyphs);
		var result = new GlyphInfo[glyphs.Length];
		double scale = fontSize / typeface.Metrics.DesignEmHeight;
		for (int i = 0; i < glyphs.Length; i++)
			result[i] = new GlyphInfo(glyphs[i], i, Math.Round(advances[i] * scale));
		return result;
	}

	public GlyphRun CreateGlyphRun(string text, out double[] advances)
	{
		var glyphInfos = CreateGlyphInfos(text.Select(GetGlyph).ToArray(), m_FontSize, m_GlyphTypeface);
		var run = new GlyphRun(m_GlyphTypeface, m_FontSize, text.AsMemory(), glyphInfos);
		// The same rounded advances are returned to callers for their own positioning.
		advances = run.GlyphInfos.Select(g => g.GlyphAdvance).ToArray();
		return run;
	}

	public double MonospaceWidth
	{
		get
		{
			if (!m_MonospaceWidth.HasValue)
				m_MonospaceWidth = MeasureFirstAdvance("M");
			return m_MonospaceWidth.Value;
		}
	}

	public double SpaceWidth
	{
		get
		{
			if (!m_SpaceWidth.HasValue)
				m_SpaceWidth = MeasureFirstAdvance(" ");
			return m_SpaceWidth.Value;
		}
	}

	private double MeasureFirstAdvance(string text)
	{
		CreateGlyphRun(text, out var advances);
		return advances.FirstOrDefault();
	}

	private ushort GetGlyph(char c)
	{
		return m_GlyphTypeface.GetGlyph(c);
	}
}
