/*
 * Bundles what a project build works with: manifest, toolchain, platform notifier, source
 * commands, options, project location and output target, all read-only. ProjectHost pairs
 * workspace settings with a document host and is the value ServiceLocator passes to service
 * factories.
 */
using DravidorDevTools.Documents;

public class ProjectBuildContext
{
	public readonly IWorkspace Manifest;
	public readonly ICommandGroup Toolchain;
	public readonly IValueNotifier Platform;
	public readonly IEditorCommands Sources;
	public readonly BuildOptions Options;
	public readonly DocumentPath Location;
	public readonly OutputTarget Target;

	public ProjectBuildContext(IWorkspace manifest, ICommandGroup toolchain, IValueNotifier platform, IEditorCommands sources, BuildOptions options, DocumentPath location, OutputTarget target)
	{
		Manifest = manifest;
		Toolchain = toolchain;
		Platform = platform;
		Sources = sources;
		Options = options;
		Location = location;
		Target = target;
	}
}

public struct ProjectHost
{
	public readonly IWorkspace Settings;

	public DocumentHost Host { get; }

	public ProjectHost(IWorkspace settings, DocumentHost host)
	{
		Settings = settings;
		Host = host;
	}
}
