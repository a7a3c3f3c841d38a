using System;
using DravidorDevTools.Tools;

/// <summary>
/// A glyph placed at a position of a line, with the object it stands for: the AI prompt marks the
/// technique tags it recognized this way (PromptViewModel.OnLineTokenized). Two markers with the
/// same glyph, alignment and data are equal, so a line that is tokenized again does not place its
/// marker twice (EditSession.AddMarker keeps one).
/// </summary>
public class GlyphMarker : IRegionTextProvider, IEquatable<GlyphMarker>
{
	public GlyphMarker(CommonVectorGlyph glyph, MarkerAlignment alignment, object data)
	{
		Glyph = glyph;
		Alignment = alignment;
		Data = data;
	}

	public CommonVectorGlyph Glyph { get; }
	public MarkerAlignment Alignment { get; }
	/// <summary>What the glyph stands for, e.g. the prompt tag it was placed for.</summary>
	public object Data { get; }
	/// <summary>Orders the markers placed at one position: lower values come first.</summary>
	public int Order { get; set; }

	public bool Equals(GlyphMarker other) => other != null && Glyph == other.Glyph && Alignment == other.Alignment && Equals(Data, other.Data);
	public override bool Equals(object obj) => Equals(obj as GlyphMarker);
	public override int GetHashCode() => ((int)Glyph * 397) ^ (Data?.GetHashCode() ?? 0);
	public override string ToString() => Glyph.ToString();
}

/// <summary>Where a GlyphMarker stands relative to its position.</summary>
public enum MarkerAlignment
{
	/// <summary>At the position itself, in the flow of the text.</summary>
	None,
}
