/// <summary>A programming language as a filter or a choice offers it: its ID and its name.</summary>
public class LanguageOption
{
	public LanguageOption(string value, string displayName)
	{
		Value = value;
		DisplayName = displayName;
	}

	/// <summary>The ID of the language.</summary>
	public string Value { get; }
	public string DisplayName { get; }
	/// <summary>The language's driver gives an outline of the global symbols.</summary>
	public bool SupportsOutline { get; set; }

	public override string ToString() => DisplayName ?? Value;
}
