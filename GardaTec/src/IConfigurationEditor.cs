using System;

/// <summary>
/// Edits the build configurations of one project in the workspace configuration document: it
/// gives the control that shows them, says when a setting changed, and checks the edits before
/// they are applied.
/// </summary>
public interface IConfigurationEditor
{
	object CreateControl();

	event EventHandler SettingsChanged;

	/// <summary>
	/// Checks the edits and returns what applying them takes, or null when nothing changed; throws
	/// when an edit is invalid.
	/// </summary>
	IPendingConfigurationChanges Validate();
}

/// <summary>
/// Checked edits of a project's configurations, ready to be written back.
/// </summary>
public interface IPendingConfigurationChanges
{
	void Apply();
}
