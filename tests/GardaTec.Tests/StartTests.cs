using System;
using System.IO;
using System.Linq;
using Dravidor.Core.Tools;
using Xunit;

/// <summary>
/// The IDE's core as the start makes it (EntryPoint's names and folders; the user's profile, HOME,
/// in a folder of the test's own): the workspaces the next session reopens from, the shipped layout,
/// the theme documents and the shipped AI service profiles.
/// </summary>
public class StartTests : IDisposable
{
	readonly string _Dir = Directory.CreateTempSubdirectory("start").FullName;
	readonly string _Home = Environment.GetEnvironmentVariable("HOME");

	public StartTests()
	{
		// The IDE keeps its settings under the user's profile.
		Environment.SetEnvironmentVariable("HOME", _Dir);
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable("HOME", _Home);
		Directory.Delete(_Dir, true);
	}

	MainWorkspace CreateWorkspace()
	{
		var host = new AppHost("CodeVROOM", typeof(StartTests).Assembly, null);
		return new MainWorkspace(new BaseDirectories(_Dir, _Dir, false), MelriLor.EntryPoint.GetIDECustomization(), new DiagnosticsLogger(), host, null);
	}

	[Fact]
	public void TheNextSessionFindsTheWorkspacesOpenedLastNewestFirst()
	{
		var file = Path.Combine(_Dir, "Board.sysworkspace");
		ConfigSerializer.Save(new Dravidor.IDE.Interfaces.DataStructures.WorkspaceSnapshot(), file, Array.Empty<Type>());
		var folder = Directory.CreateDirectory(Path.Combine(_Dir, "Sources")).FullName;
		var first = CreateWorkspace();
		// As the Open Workspace command opens a workspace file, then a folder.
		first.workspace.OpenWorkspaceFolder(file, false);
		first.workspace.OpenWorkspaceFile(folder, false);

		// The start (ToolWindowManager.AutoOpenLastProject, in the WPF shell) reopens the newest that still exists.
		var recent = CreateWorkspace().workspace.GetRecentWorkspaces().OrderByDescending(w => w.LastLoadTime).Select(w => w.Path);
		Assert.Equal(new[] { folder, file }, recent);
	}

	[Fact]
	public void RemovingTheStartupProjectFromTheWorkspaceLeavesNoCurrentProject()
	{
		var folder = Directory.CreateDirectory(Path.Combine(_Dir, "Sources")).FullName;
		var core = CreateWorkspace();
		core.workspace.OpenWorkspaceFile(folder, false);
		var project = Assert.Single(core.workspace.ProjectObjects);
		// As the files window's Set as Startup Project, then Remove from Workspace.
		core.workspace.ActivateProjectContext(project);
		core.workspace.CloseProject(((ProjectWorkspace.ProjectContext)project.Navigation).ProjectId);

		Assert.Null(core.workspace.GetCurrentProject(false).Project);
	}

	[Fact]
	public void AThemeDocumentAppliesToTheHostsThemesAndExportsFromThem()
	{
		var host = new AppHost("CodeVROOM", typeof(StartTests).Assembly, null);
		var paddings = new Dravidor.DockingFramework.HeaderPaddings();
		host.Themes.ProvideChunk("Docking\\Padding", paddings);
		// A link statement takes the value of the entry it names.
		var theme = SettingsTree.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
			"<SettingsTree><Entry Path='Docking/Padding/OuterPadding' Value='7'/>" +
			"<Entry Path='Docking/Padding/HeaderBarHeight' Value='Docking/Padding/OuterPadding' Link='true'/></SettingsTree>")), false);

		host.Themes.ApplySettings(theme);

		Assert.Equal(7, paddings.OuterPadding);
		Assert.Equal(7, paddings.HeaderBarHeight);
		var exported = host.Themes.ExportSettings();
		Assert.Equal("7", exported.GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>("Docking/Padding/OuterPadding", out _)?.GetValue());
		Assert.Equal("2", host.Themes.CloneDefaultSettings().GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>("Docking/Padding/OuterPadding", out _)?.GetValue());
	}

	[Fact]
	public void TheShippedAIServiceProfilesReachTheUsersAIFolderAndTheModelCatalog()
	{
		// EntryPoint.RegisterAIComponents (which needs the WPF shell) gives these the AI engine's
		// folder and catalog: the AI folder under the IDE's settings, and a catalog of its settings folder.
		var core = CreateWorkspace();
		var storage = Path.Combine(core.AppDataFolder, "AI");
		var catalog = new AIModelCatalog(null, core.AppDataFolder);

		MelriLor.EntryPoint.InstallServiceProfiles(Path.Combine(Path.GetDirectoryName(typeof(MelriLor.EntryPoint).Assembly.Location), "AI"), storage);
		MelriLor.EntryPoint.RegisterModelDrivers(catalog, storage);

		var driver = Assert.Single(catalog.Drivers);
		Assert.Equal("Chat completions server", driver.ServiceName);
		Assert.Equal("http://localhost:8080/v1/", driver.BaseUrl);
	}

	[Fact]
	public void TheShippedLayoutGivesTheBaseKeyBindings()
	{
		// The program's folder holds the layout folder, as the launcher's folder does.
		var logger = new DiagnosticsLogger();
		var commands = new CommandHost(logger);
		var core = new MainWorkspace(new BaseDirectories(AppContext.BaseDirectory, AppContext.BaseDirectory, false), MelriLor.EntryPoint.GetIDECustomization(), logger, new AppHost("CodeVROOM", typeof(StartTests).Assembly, null), null, commands);

		core.LoadSettings(null);

		Assert.True(commands.registry.CommandTree.TryGetKeys("Debug.StepOver()", out var keys));
		Assert.Equal("F10", keys.Primary.ToString());
	}
}
