using System;

/// <summary>Reads enum values from settings and user text.</summary>
public static class EnumParser<T> where T : struct, Enum
{
	/// <summary>The member of T that the text names (case and surrounding spaces ignored), or null.</summary>
	public static T? TryParse(string text)
	{
		if (Enum.TryParse(text?.Trim(), true, out T value) && Enum.IsDefined(value))
			return value;
		return null;
	}
}
