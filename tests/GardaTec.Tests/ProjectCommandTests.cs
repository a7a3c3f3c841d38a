using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Avalonia.Headless.XUnit;
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.ObjectSystem;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.BuildLog;
using GardaTec.Dialogs;
using Xunit;

/// <summary>
/// The folder project as New Project and Import a Project create it, the commands of its nodes in
/// the file tree, and the build log's way to a message's lines.
/// </summary>
public class ProjectCommandTests : IDisposable
{
	readonly string _Dir = Directory.CreateTempSubdirectory("projects").FullName;

	public void Dispose() => Directory.Delete(_Dir, true);

	/// <summary>The IDE's own services as New Project gives them to a project type: the path that it opens as a project.</summary>
	class Host : IDocumentHost3
	{
		public readonly List<DocumentPath> Opened = new List<DocumentPath>();
		public AppHost Settings => null;
		public IPreferencesEngine Cache => null;
		public void Rename(DocumentPath path, DocumentPath newPath = default) => Opened.Add(path);
		public T GetService<T>() => default;
	}

	/// <summary>The workspace opens a project file with the engine whose probing rule claims its root element.</summary>
	static void AssertOpensAsFolderProject(ServiceLocator registry, DocumentPath projectFile)
	{
		var root = XDocument.Load(projectFile.FullPath).Root.Name.LocalName;
		var engine = registry.EnumerateComponents<ProjectBuildContext, IDocumentContainer>(true)
			.Single(e => e.GetMetadata().ProbingRules.OfType<ComponentRegistrySnapshot.ProbingRule.ByElementName>().Any(r => r.ElementNames == root));
		Assert.Equal("builtin:folder", engine.GetMetadata().ID);
	}

	[Fact]
	public void NewProjectCreatesAFolderProject()
	{
		var registry = new ServiceLocator(null, null, null);
		var types = registry.EnumerateComponents<EmptyContext, IStatusPresenter>(false).Select(f => f.Create(new EmptyContext())).ToArray();
		var folderProject = Assert.Single(types);
		Assert.Equal("Folder Project", folderProject.Title);

		var host = new Host();
		folderProject.Apply(host, new DocumentOpenRequest(new DocumentPath(_Dir), "Project1", false));

		var opened = Assert.Single(host.Opened);
		Assert.Equal(Path.Combine(_Dir, "Project1", "Project1.sysproj"), opened.FullPath);
		AssertOpensAsFolderProject(registry, opened);
	}

	[Fact]
	public void ImportOffersAnyFolderUnderItsNameAndKeepsItsSettings()
	{
		var registry = new ServiceLocator(null, null, null);
		var wizards = registry.EnumerateComponents<EmptyContext, IStatusPresenter>(false).Select(f => f.Create(new EmptyContext())).OfType<IDocumentLookup>().ToArray();
		var folder = Directory.CreateDirectory(Path.Combine(_Dir, "blinky")).FullName;
		var settings = Path.Combine(folder, "blinky.sysproj");
		File.WriteAllText(settings, "<FolderBasedProject><Configurations><Configuration><Name>Debug</Name></Configuration></Configurations></FolderBasedProject>");

		var model = new ImportProjectDialog.ModelImpl(wizards);
		model.ImportDirectory = Path.Combine(_Dir, "missing");
		Assert.Null(model.MatchingWizards);
		model.ImportDirectory = folder;
		Assert.Equal("Folder Project", model.SelectedWizard.Name);
		Assert.Equal("blinky", model.ProjectName);

		CloseArgs import = null;
		model.RequestClose += (s, e) => import = e;
		model.TriggerImport();
		var result = model.CompleteOrThrow(import);
		var host = new Host();
		result.Wizard.Apply(host, result.Request);

		Assert.Equal(settings, Assert.Single(host.Opened).FullPath);
		Assert.Contains("<Name>Debug</Name>", File.ReadAllText(settings));
		AssertOpensAsFolderProject(registry, host.Opened[0]);
	}

	[AvaloniaFact]
	public void AProjectsContextMenuInTheFileTreeOffersBuildCleanAndDebug()
	{
		using var core = new IdeCore();
		var ide = core.Start();
		ide.workspace.OpenWorkspaceFile(_Dir, false);
		// The file tree shows the workspace, then its project.
		var project = DebuggedFolder.WaitFor(() => ide.workspace.ViewManager.LinearNodeCollection?.OfType<OuterFileTreeNode>().ElementAtOrDefault(1));

		// The items the file tree's context menu shows for the node (FilesToolWindow.RebuildContextMenu, MainController.PopulateContextMenu2).
		IEnumerable<IMenuElement> All(IEnumerable<IMenuElement> items) => items.SelectMany(i => new[] { i }.Concat(All(i.Children ?? Enumerable.Empty<IMenuElement>())));
		var enabled = All(ide.workspaceSettings.GetCommandsFor(project.Model.Owner)).Where(i => i.IsEnabled).Select(i => i.Caption);
		Assert.Superset(new HashSet<string> { "Build", "Rebuild", "Clean", "Debug Project" }, enabled.ToHashSet());
	}

	[Fact]
	public void AFolderOffersPropertiesAndAddingAnExistingItem()
	{
		// The command target that a folder of a folder project registers (FolderProject.ProjectFolder).
		var type = typeof(FolderProject).GetNestedType("ProjectFolder", BindingFlags.NonPublic).GetNestedType("CommandTarget", BindingFlags.NonPublic);
		var target = (ISystematicCommandTarget)Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.Instance, null, new object[] { null }, null);
		var host = new CommandHost(new DiagnosticsLogger());
		var commands = host.registry.CollectTargets(new ObjectNode(host, null, null, null), target).SelectMany(b => b.entry.Commands).ToArray();

		Assert.Contains(commands, c => c.options.ContextMenuPath == "File Tree/Properties");
		// The menus show a command whose status is Normal.
		var shown = commands.Where(c => c.options.ContextMenuPath?.StartsWith("File Tree/Add/") == true && CommandAvailability.Normal.Equals(c.GetStatus(target)));
		Assert.Equal(new[] { "File Tree/Add/Existing Item" }, shown.Select(c => c.options.ContextMenuPath));
	}

	[Fact]
	public void ClickingAStepOfTheOtherListSelectsIt()
	{
		// The project's Build Commands page: a step added to each list, then the build step clicked.
		var model = new ProjectCommandsModel(null, "blinky", default, null);
		var build = model.BuildActions.AddNewAction();
		var clean = model.CleanActions.AddNewAction();
		Assert.Same(clean, model.SelectedAction);

		model.BuildActions.SelectedAction = build;

		Assert.Same(build, model.SelectedAction);
		Assert.Null(model.CleanActions.SelectedAction);
	}

	[Fact]
	public void GoToBuildLogFindsTheLinesOfAMessage()
	{
		var log = new AdvancedBuildLog(null, null, BuildLogCategory.Build, "Build", false);
		var document = new BuildProgressDocument(null, null, log);
		log.AppendLine(new BuildMessage("gcc -c main.c", BuildMessageSeverity.Message, default), null, null, null, null);
		var pending = log.CreatePendingMessage(null, null);
		log.AppendLine(new BuildMessage("main.c:3:5: error: 'x' undeclared", BuildMessageSeverity.Error, default), null, null, null, null);
		var record = new BuildMessageRecord { Text = "'x' undeclared", Type = ParsedBuildMessageType.Error };
		pending.Complete(record, 0);

		document.GoToMessage(Assert.Single(log.AllMessages).AttachableMessage);

		Assert.Same(record, document.GetActiveMessage());
		Assert.Equal(1, document.GetView().Position.Line);
	}
}
