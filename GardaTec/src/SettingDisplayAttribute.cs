using System;

/// <summary>
/// The title and description that the settings pages show for a setting; a null title is made from
/// the setting's name.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class SettingDisplayAttribute : Attribute
{
	public string Title { get; }
	public string Description { get; }
	public string DefaultValue { get; set; }

	public SettingDisplayAttribute(string title, string description)
	{
		Title = title;
		Description = description;
	}
}
