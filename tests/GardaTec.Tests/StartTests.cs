using System;
using System.IO;
using Dravidor.Core.Tools;
using DravidorDevTools.Abstractions;
using Xunit;

namespace GardaTec.Tests;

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
    public void TheLastWorkspaceReopensAsAFileOrAsAFolder()
    {
        var core = CreateWorkspace();
        var file = Path.Combine(_Dir, "Board.sysworkspace");
        ConfigSerializer.Save(new Dravidor.IDE.Interfaces.DataStructures.WorkspaceSnapshot(), file, Array.Empty<Type>());
        // A folder that holds a workspace file named after it opens as that workspace, shown by the folder.
        var folder = Directory.CreateDirectory(Path.Combine(_Dir, "Sources")).FullName;
        ConfigSerializer.Save(new Dravidor.IDE.Interfaces.DataStructures.WorkspaceSnapshot(), Path.Combine(folder, "Sources.sysworkspace"), Array.Empty<Type>());

        core.workspace.OpenWorkspaceFolder(file, false);
        Assert.Equal(file, core.workspace.WorkspacePath);
        Assert.Equal("Board", core.workspace.WorkspaceName);

        core.workspace.OpenWorkspaceFile(folder, false);
        Assert.Equal(folder, core.workspace.WorkspacePath);
        Assert.Equal("Sources", core.workspace.WorkspaceName);
    }

    [Fact]
    public void AnOpenedFolderProjectIsTheDocumentProviderTheShellAsksFor()
    {
        var core = CreateWorkspace();
        var folder = Directory.CreateDirectory(Path.Combine(_Dir, "Board")).FullName;
        core.workspace.OpenWorkspaceFile(folder, false);
        var project = Assert.IsType<FolderProject>(Assert.Single(core.workspace.Projects));

        // MainController.CreateVirtualDocumentObject casts it so for Edit Project Properties; the
        // properties page it then opens is WPF.
        Assert.IsAssignableFrom<IVirtualDocumentProvider<VirtualDocumentRequest.ProjectBased>>(project.Toolbar);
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
        Assert.Equal("7", exported.GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>("Docking/Padding/OuterPadding", out _)?.td6());
        Assert.Equal("2", host.Themes.CloneDefaultSettings().GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>("Docking/Padding/OuterPadding", out _)?.td6());
    }

    [Fact]
    public void TheShippedAIServiceProfilesReachTheUsersAIFolderAndTheModelCatalog()
    {
        var storage = Path.Combine(_Dir, ".codevroom", "AI");
        var catalog = new AIModelCatalog(null, storage);

        MelriLor.EntryPoint.InstallServiceProfiles(Path.Combine(AppContext.BaseDirectory, "AI"), storage);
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
