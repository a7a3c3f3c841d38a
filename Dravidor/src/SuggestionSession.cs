/// <summary>
/// Mutable value type grouping a wrap mode, an index and a visibility flag; as a struct, each copy
/// changes independently.
/// </summary>
public struct SuggestionSession
{
	public WrapMode Item;
	public int Index;
	public bool IsVisible;
}
