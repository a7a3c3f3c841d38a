/// <summary>
/// An edit made by typing text at the caret, as the operation of a text change event.
/// </summary>
public class TypedTextChange
{
	public TypedTextChange(string typedText)
	{
		TypedText = typedText ?? "";
	}

	public string TypedText { get; }

	/// <summary>The character typed, when one character was typed.</summary>
	public char? GetTypedCharacter() => TypedText.Length == 1 ? TypedText[0] : null;
}
