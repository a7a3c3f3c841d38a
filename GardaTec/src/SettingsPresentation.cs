using System;
using Dravidor.Core.Settings;

/// <summary>A group of settings that names the page of the settings window it goes on (ObservableSettingsPage).</summary>
public interface IPageAttributedNode
{
	/// <summary>The page the group goes on; null to stay on the page of the enclosing group.</summary>
	ObservableSettingsPageAttribute PageAttribute { get; }
}

/// <summary>The settings of one settings class as the global settings window shows them.</summary>
public interface IObservableSettingsChunk
{
	/// <summary>The page path the class is registered under; null keeps it out of the window.</summary>
	string RegisteredPath { get; }

	/// <summary>The settings of the class: its values and groups, and the page it names.</summary>
	ISettingsChunkRoot Chunk { get; }

	/// <summary>The user changed values in the window: they are stored and the program told.</summary>
	void OnEditedByUser();
}

/// <summary>The top group of a settings class.</summary>
public interface ISettingsChunkRoot : IPresentableNode, IPageAttributedNode
{
}

/// <summary>A setting bound to a member of a settings class, whose attributes (e.g. SettingDisplay: title, default) it can give.</summary>
public interface IAttributedSettingNode : IBoundSettingNode
{
	/// <summary>The attribute of type T on the member the setting is bound to, or null.</summary>
	T TryGetAttribute<T>() where T : Attribute;
}

/// <summary>A setting whose value is a member of an enum type (null: the default).</summary>
public interface IEnumSetting : IBoundSettingNode
{
	Type EnumType { get; }
	object Value { get; set; }
}

/// <summary>One choice of an enum setting: the member's name and the text shown for it.</summary>
public class EnumOption
{
	public EnumOption(string enumValue, string displayName)
	{
		EnumValue = enumValue;
		DisplayName = displayName;
	}

	public string EnumValue { get; }
	public string DisplayName { get; }

	public override string ToString() => DisplayName ?? EnumValue;
}

/// <summary>A setting row the settings window edits with a text box.</summary>
public interface IPresentableStringSetting
{
}

/// <summary>A setting row the settings window edits with a check box.</summary>
public interface IPresentableCheckboxSetting
{
}

/// <summary>A setting row the settings window edits with a list of choices.</summary>
public interface IPresentableEnumSetting
{
	EnumOption[] Values { get; }
	EnumOption SelectedValue { get; set; }
}
