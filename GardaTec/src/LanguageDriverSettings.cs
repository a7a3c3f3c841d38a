using System;

/// <summary>
/// The prefix under which the settings made from an enum (a language driver's token types, whose
/// colours the user can set) are kept; it overrides the prefix of the driver that names the enum.
/// </summary>
[AttributeUsage(AttributeTargets.Enum, Inherited = false)]
public sealed class SettingsPrefixAttribute : Attribute
{
	public SettingsPrefixAttribute(string prefix)
	{
		Prefix = prefix;
	}

	public string Prefix { get; }
}

/// <summary>Where the prefix of settings registered from an enum came from.</summary>
public enum SettingRegistrationKind
{
	/// <summary>The prefix of the component that registers the enum (the language driver's own).</summary>
	Default,
	/// <summary>A prefix the enum gives itself (SettingsPrefixAttribute), which takes precedence over a component's.</summary>
	Explicit,
}

public static class TokenColorRegistration
{
	/// <summary>
	/// Adds the colours of a language driver's token types (one per value of T) to the token
	/// colours, under the prefix; the kind tells where the prefix came from.
	/// </summary>
	public static void Register<T>(this ColorRegistry registry, string prefix, SettingRegistrationKind kind) where T : struct, Enum
		=> registry.RegisterEnum<T>(prefix, ColorRegistrationMode.Editable);
}
