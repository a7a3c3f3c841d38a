/// <summary>
/// Resolves names to image icons and exposes a string-keyed dictionary of string entries.
/// </summary>
public interface ImageResolver
{
	ImageIcon Resolve (string name);
	System.Collections.Generic.Dictionary<string, string> Entries { get; }
}
