/// <summary>
/// The glyphs of the common set, drawn beside annotations, terminal commands and scope items.
/// They are registered by name, and callers also name them by number.
/// </summary>
public enum CommonVectorGlyph
{
	None,
	Success,
	Error,
}
