/// <summary>
/// The workspace as the services that work on it see it (MainWorkspace): its documents, its
/// commands, its debugger, the IDE's dispatcher, settings, preferences and data folder, its
/// application services and its projects.
/// </summary>
public interface ProjectOwner
{
	IDocumentHost2 DocumentHost { get; }
	CommandCollection Commands { get; }
	DebuggerSession DebugSession { get; }
	UiDispatcher ProductVersion { get; }
	PreferenceProvider SettingsFile { get; }
	IPreferencesEngine PreferencesFile { get; }
	string AppDataFolder { get; }
	IApplicationServices Services { get; }
	ProjectWorkspace Workspace { get; }
}
