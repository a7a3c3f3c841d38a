/// <summary>
/// How a symbol named in a prompt is looked up: with its exact case, falling back to the first of
/// several symbols of that name.
/// </summary>
public enum PromptLookupKind
{
	ExactCaseCanMatchFirstAlternative,
}
