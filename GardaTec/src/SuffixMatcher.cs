/// <summary>
/// Stores a text and a cursor index, and EndsWith checks with exact string equality whether the
/// characters just before that index match a suffix. For example, Text "obj.len" with Index 7 and
/// suffix "len" compares the substring starting at 4 with length 3, and it matches. A null or empty
/// suffix, a null Text, or an Index smaller than the suffix length returns false.
/// </summary>
public class SuffixMatcher
{
	public readonly CompletionContext Source;
	public readonly string Text;
	public readonly int Index;
	public readonly char Delimiter;
	public readonly bool IgnoreCase;

	public int Position { get; set; } = -1;

	public SuffixMatcher(CompletionContext source, string text, int index, char delimiter, bool ignoreCase)
	{
		Source = source;
		Text = text;
		Index = index;
		Delimiter = delimiter;
		IgnoreCase = ignoreCase;
	}

	public bool EndsWith(string suffix)
	{
		if (string.IsNullOrEmpty(suffix) || Text == null || Index < suffix.Length)
			return false;
		return Text.Substring(Index - suffix.Length, suffix.Length) == suffix;
	}
}
