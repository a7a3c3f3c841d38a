/*
 * Coordinates workspace builds: it holds configurations grouped from project loaders, starts a
 * ProjectBuildRunner for a build, clean or rebuild, and keeps one active build whose log feeds the
 * shared MessageTracker. RunBuild needs a selected configuration, set by LoadConfigurations or the
 * SelectedConfiguration setter, and replaces the active build through the ActiveBuild setter,
 * which disposes the old runner. MessageSourceList holds three fixed sources over the tracker with
 * different filter modes, plus one source per operation from AddBuildSource, removed when that
 * operation is disposed. Listeners follow along through BuildStarted, ActiveBuildChanged and
 * BuildStatusChanged, the last raised on the dispatcher after the active build finishes.
 */
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Building;
using Dravidor.ObjectSystem;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Building;
using DravidorDevTools.Documents;
using DravidorDevTools.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

public class ProjectBuilder : NotifyPropertyChangedImpl, IDisposable, IBuildConfigurationHost
{
	/// <summary>
	/// Shared by all three fixed sources; RunBuild points its Log at each new runner's log, and
	/// GetTracker overwrites its Filter for whichever source asks.
	/// </summary>
	public readonly MessageTracker CommandRunner;
	/// <summary>
	/// Turns the projects' regex sheets into the parser that CollectRegexSheets installs.
	/// </summary>
	public readonly BuildMessageParser RegexFilterFactory;
	public readonly BuildMessageCollection MessageSourceList;

	private const SimpleBuildOperationType ProjectBuildOperationType = SimpleBuildOperationType.Normal;
	private const SimpleBuildOperationType BuildSourceOperationType = SimpleBuildOperationType.BuildSource;
	private const DravidorDevTools.Parsing.BuildLog.BuildLogCategory BuildLogCategory = DravidorDevTools.Parsing.BuildLog.BuildLogCategory.Build;
	private const ErrorSourceIcon BuildIcon = ErrorSourceIcon.Build;
	private const ErrorSourceIcon BuildSourceIcon = ErrorSourceIcon.BuildSource;
	private const ErrorSourceIcon QuickCheckIcon = ErrorSourceIcon.QuickCheck;
	private const ErrorSourceIcon BuildAndQuickCheckIcon = ErrorSourceIcon.BuildAndQuickCheck;

	/// <summary>
	/// Id of the combined source; RemoveQuickCheckSourceEntry looks it up by this value.
	/// </summary>
	private const string BuildAndQuickCheckId = "build+qcheck";

	/// <summary>
	/// Changed only through the ActiveBuild setter, which moves the BuildFinished handler and
	/// disposes the replaced runner.
	/// </summary>
	private ProjectBuildRunner activeBuild;
	private readonly MainWorkspace mainWorkspace;
	private readonly ProjectWorkspace projectWorkspace;
	/// <summary>
	/// Observable so bound views see operations added in AddBuildSource and removed when they are
	/// disposed.
	/// </summary>
	private readonly ObservableCollection<SimpleBuildOperation> buildSources;
	/// <summary>
	/// Null until LoadConfigurations runs.
	/// </summary>
	private WorkspaceConfiguration[] configurations;
	/// <summary>
	/// While null, RunBuild throws and no build can start.
	/// </summary>
	private WorkspaceConfiguration selectedConfiguration;

	public event EventHandler<BuildStartedArgs> BuildStarted;
	public event TypedEventHandler<ProjectBuilder, BuildChangedArgs> ActiveBuildChanged;
	public event TypedEventHandler<BuildOperation, EventArgs> BuildStatusChanged;

	public ProjectBuilder(MainWorkspace mainWorkspace, ProjectWorkspace projectWorkspace)
	{
		buildSources = new ObservableCollection<SimpleBuildOperation>();
		CommandRunner = new MessageTracker(mainWorkspace.ProductVersion);
		// Registers the Project menu commands (start, stop, edit properties) on the project
		// workspace node.
		ErrorReporter.RegisterCommandTarget(projectWorkspace.SystematicNode, new ProjectCommands(this), CommandFlags.None);
		this.mainWorkspace = mainWorkspace;
		this.projectWorkspace = projectWorkspace;
		RegexFilterFactory = new BuildMessageParser(mainWorkspace.workspaceFolder, ErrorReporter.CreateLogger<DefaultKind>(projectWorkspace, DefaultKind.Default));

		// The three sources read one tracker and differ only in filter mode: Hidden for Build,
		// Disabled for Quick Check, Enabled for the combined one.
		var buildSource = new BuildCommand(this, "Build", "build", BuildIcon, MessageTracker.FilterMode.Hidden);
		var quickCheckSource = new BuildCommand(this, "Quick Check", "qcheck", QuickCheckIcon, MessageTracker.FilterMode.Disabled);
		var combinedSource = new BuildCommand(this, "Build + Quick Check", BuildAndQuickCheckId, BuildAndQuickCheckIcon, MessageTracker.FilterMode.Enabled);
		combinedSource.SetGroupName("Build");

		// All three link to the combined source, itself included, and only it gets the "Build"
		// group name.
		combinedSource.SetLinkedSource(combinedSource);
		quickCheckSource.SetLinkedSource(combinedSource);
		buildSource.SetLinkedSource(combinedSource);

		// These are the list's initial sources; per-operation sources are appended later by
		// AddBuildSource.
		MessageSourceList = new BuildMessageCollection(new PresentableBuildMessagesSource[] { buildSource, quickCheckSource, combinedSource });
	}

	public ProjectDocument OpenProjectDocument(ProjectWorkspace.ActiveProjectInfo project)
	{
		DocumentPath path = project.ProjectId.Path;
		// With an invalid path the active project is used instead, and the request below reads the
		// path from whichever project is now in hand.
		if (!path.IsValid)
			project = projectWorkspace.GetActiveProject(true);

		return mainWorkspace.Documents.CreateVirtualDocument(new VirtualDocumentRequest.ProjectBased(project.ProjectId.Path, VirtualDocumentRequest.ProjectBased.ProjectOrItemProperties));
	}

	/// <summary>
	/// Wrapping one project in an array makes RunBuild build just that project rather than the
	/// whole configuration.
	/// </summary>
	public void BuildProjects(WorkspaceCommands2 type, IProjectSelector project, BuildCallback callback, Action<bool> completed = null)
	{
		RunBuild(type, new IProjectSelector[] { project }, completed, callback);
	}

	/// <summary>
	/// A null project list makes RunBuild build every project of the selected configuration, with
	/// no per-project callback.
	/// </summary>
	public void RunBuild(Action<bool> completed)
	{
		RunBuild(WorkspaceCommands2.BuildWorkspace, null, completed, null);
	}

	public void RunForProject(WorkspaceCommands2 type, IProjectSelector project, BuildCallback callback, Action<bool> completed = null) => BuildProjects(type, project, callback, completed);
	public void BuildAll(Action<bool> completed) => RunBuild(completed);
	public void SaveAllDocuments() => SaveUnsavedDocuments();

	/// <summary>
	/// Order: preconditions first, so a failure leaves the current build alone; then the old build
	/// is signalled, documents saved and listeners told, and the new runner becomes active and is
	/// wired to the tracker before Start.
	/// </summary>
	private void RunBuild(WorkspaceCommands2 type, IProjectSelector[] projectsToBuild, Action<bool> completed = null, BuildCallback callback = null)
	{
		var workspaceConfiguration = selectedConfiguration ?? throw new Exception("No workspace configuration is selected");
		var projects = projectsToBuild ?? workspaceConfiguration.Projects;
		// An empty explicit list or a configuration without projects throws rather than running an
		// empty build.
		if (projects.Length == 0)
			throw new Exception("No buildable projects found");

		// Calls SetRunning(true) on the current build, if any; that runner is disposed later, when
		// ActiveBuild is reassigned.
		ActiveBuild?.SetRunning(true);
		SaveUnsavedDocuments();
		BuildStarted?.Invoke(this, new BuildStartedArgs.Started(type));

		// Each run gets a fresh log; whether timing is recorded follows the BuildTimingEnabled
		// setting at the moment the build starts.
		var buildLog = new AdvancedBuildLog(mainWorkspace.Services.GetDispatcher(), new ObservableBuildStatus(ProjectBuildOperationType, true, mainWorkspace.appSettings.BuildTimingEnabled), BuildLogCategory, null, false);
		// The runner gets a new child of the workspace node, the dispatcher and the completion
		// callback.
		var runner = new ProjectBuildRunner(mainWorkspace.workspace.SystematicNode.AddChild(null, null), mainWorkspace.Services.GetDispatcher(), type, buildLog, completed);

		foreach (var project in projects)
		{
			// Projects with no selected configuration are skipped; a project without Output passes
			// a null path.
			var projectConfiguration = project.Selected;
			if (projectConfiguration != null)
				runner.AddProject(project, projectConfiguration, new BuildRequest(project.Output?.Path.FullPath, ToVirtualBuildType(type), runner.completedEvent, callback));
		}

		// Assigning detaches and disposes the previous runner and raises ActiveBuildChanged.
		ActiveBuild = runner;
		CommandRunner.Log = runner.BuildLogSource;
		// Only the combined source (filter Enabled) can match the new active runner, so starting a
		// build removes it from the list if it is still there.
		RefreshMessageSource(runner);
		runner.Start();
	}

	/// <summary>
	/// Maps the three workspace commands to the project build type; ToBuildKind is the inverse, and
	/// both throw InvalidOperationException on any other value.
	/// </summary>
	public static VirtualProjectBuildType ToVirtualBuildType(WorkspaceCommands2 type)
	{
		switch (type)
		{
			case WorkspaceCommands2.BuildWorkspace:
				return VirtualProjectBuildType.Build;
			case WorkspaceCommands2.CleanWorkspace:
				return VirtualProjectBuildType.Clean;
			case WorkspaceCommands2.RebuildWorkspace:
				return VirtualProjectBuildType.Rebuild;
			default:
				throw new InvalidOperationException("Invalid build type: " + type.ToString());
		}
	}

	public static WorkspaceCommands2 ToBuildKind(VirtualProjectBuildType type)
	{
		switch (type)
		{
			case VirtualProjectBuildType.Build:
				return WorkspaceCommands2.BuildWorkspace;
			case VirtualProjectBuildType.Clean:
				return WorkspaceCommands2.CleanWorkspace;
			case VirtualProjectBuildType.Rebuild:
				return WorkspaceCommands2.RebuildWorkspace;
			default:
				throw new InvalidOperationException("Invalid build type: " + type.ToString());
		}
	}

	/// <summary>
	/// Saves each unsaved document in place through the default path, skipping those marked as
	/// needing a rename on save.
	/// </summary>
	public void SaveUnsavedDocuments()
	{
		foreach (IProjectDocument document in mainWorkspace.documents.AllDocuments)
		{
			if (document.IsUnsaved && !document.MustRenameOnSave)
				document.Save(default(DocumentPath));
		}
	}

	public ProjectBuildRunner ActiveBuild
	{
		get => activeBuild;
		private set
		{
			// Reassigning the same runner does nothing, so it is neither disposed nor announced
			// again.
			if (activeBuild == value)
				return;

			// The handler comes off first, so a later finish of the old runner no longer reaches
			// OnBuildFinished.
			if (activeBuild != null)
				activeBuild.BuildFinished -= OnBuildFinished;

			// The previous runner is disposed before the new one is stored.
			DisposeHelper.Dispose(ref activeBuild);
			activeBuild = value;

			if (activeBuild != null)
				activeBuild.BuildFinished += OnBuildFinished;

			// Also raised when the value becomes null, with a null Build in the args.
			ActiveBuildChanged?.Invoke(this, new BuildChangedArgs.ActiveBuildChangedArgs(activeBuild));
		}
	}

	/// <summary>
	/// A copy: later additions or removals don't change an array already returned.
	/// </summary>
	public SimpleBuildOperation[] Builds => buildSources.ToArray();

	public SimpleBuildOperation AddBuildSource(BuildSourceName name)
	{
		// Captured by the Disposed handler below, which ends this error-list subscription.
		IDisposable subscription = null;

		var buildLog = new AdvancedBuildLog(mainWorkspace.Services.GetDispatcher(), new ObservableBuildStatus(BuildSourceOperationType, true, mainWorkspace.appSettings.BuildTimingEnabled), BuildLogCategory, null, false);
		var operation = new SimpleBuildOperation(mainWorkspace.workspace.SystematicNode.AddChild(null, null), mainWorkspace.Services.GetDispatcher(), name, buildLog);

		// The operation is listed and announced before its error-list source is added.
		buildSources.Add(operation);
		ActiveBuildChanged?.Invoke(this, new BuildChangedArgs.BuildSourceChangedArgs(operation, true));

		// This source reads the operation's own log, not the shared tracker.
		subscription = MessageSourceList.AddSource(new BuildLogSource(this, operation), true);
		operation.Disposed += (sender, e) =>
		{
			// On dispose the subscription ends, the operation leaves the list and a removal is
			// announced; a null sender is ignored.
			if (sender != null)
			{
				subscription?.Dispose();
				buildSources.Remove(sender);
				ActiveBuildChanged?.Invoke(this, new BuildChangedArgs.BuildSourceChangedArgs(sender, false));
			}
		};

		return operation;
	}

	private void OnBuildFinished(BuildOperation sender, EventArgs e)
	{
		// Finishes from runners no longer active are ignored; for the active one, listeners and
		// the source refresh run later on the dispatcher at normal priority.
		if (sender == activeBuild)
		{
			mainWorkspace.Services.GetDispatcher().Async(() =>
			{
				BuildStatusChanged?.Invoke(sender, e);
				RefreshMessageSource(sender);
			}, DispatchPriority.Normal);
		}
	}

	private void RefreshMessageSource(BuildOperation build)
	{
		// Only BuildCommand sources are checked and the first match is removed; a null from
		// GetSources leaves the list alone.
		var source = MessageSourceList.GetSources()?.OfType<BuildCommand>().FirstOrDefault(command => command.MatchesBuild(build));
		if (source != null)
			MessageSourceList.RemoveSource(source);
	}

	/// <summary>
	/// All three fixed sources share one tracker, so its filter ends up as the mode of whichever
	/// source asked last.
	/// </summary>
	private MessageTracker GetTracker(MessageTracker.FilterMode mode)
	{
		CommandRunner.Filter = mode;
		return CommandRunner;
	}

	/// <summary>
	/// Disposes the tracker, then clears ActiveBuild, which detaches and disposes the runner.
	/// </summary>
	public void Dispose()
	{
		CommandRunner.Dispose();
		ActiveBuild = null;
	}

	/// <summary>
	/// Gathers the regex sheets of every project handle into a set, so equal sheets count once, and
	/// installs a parser built from them.
	/// </summary>
	public void CollectRegexSheets(IServices services)
	{
		var projectObjects = projectWorkspace.ProjectObjects ?? Array.Empty<IDocumentContainer>();
		var sheets = new HashSet<RegularExpressionSheet>();

		foreach (var handle in projectObjects.OfType<IProjectHandle>())
		{
			// A project whose properties throw is skipped, so the other projects' sheets are still
			// collected.
			try
			{
				var sheet = handle.GetProjectProperties()?.BuildMessageRegexes;
				if (sheet != null)
					sheets.Add(sheet);
			}
			catch
			{
			}
		}

		// The parser is set even when no sheet was found.
		services.SetBuildMessageParser(RegexFilterFactory.CreateParser(sheets));
	}

	/// <summary>
	/// Drops and disposes the active build, then resets the tracker.
	/// </summary>
	public void ClearBuild()
	{
		ActiveBuild = null;
		CommandRunner.Reset();
	}

	/// <summary>
	/// Finds the combined source by id; nothing happens if it is already gone.
	/// </summary>
	public void RemoveQuickCheckSourceEntry()
	{
		var source = MessageSourceList.GetSources().FirstOrDefault(s => s.ID == BuildAndQuickCheckId);
		if (source != null)
			MessageSourceList.RemoveSource(source);
	}

	/// <summary>
	/// Keeps the requested name even when no configuration matches, so LoadConfigurations can
	/// reselect it after a reload.
	/// </summary>
	public string SelectedConfigurationName { get; private set; }

	public IBuildableWorkspaceConfiguration[] Configurations => configurations;

	public IBuildableWorkspaceConfiguration SelectedConfiguration
	{
		get => selectedConfiguration;
		// Values of any other type, null included, are ignored, so the selection can't be cleared
		// here; a match applies its project loaders at once.
		set
		{
			if (value is WorkspaceConfiguration configuration)
			{
				selectedConfiguration = configuration;
				selectedConfiguration?.ApplyEntries();
				SelectedConfigurationName = value?.Name;
				OnPropertyChanged("SelectedConfiguration");
			}
		}
	}

	public void Refresh()
	{
		// Opens the global workspace configurations document; does nothing when there is no
		// document manager.
		mainWorkspace.Documents?.CreateVirtualDocument(new VirtualDocumentRequest.Global("internal:CommonGUI", "WorkspaceConfigurations"));
	}

	/// <summary>
	/// False when there is no active build or it has no status.
	/// </summary>
	public bool IsBuildInProgress => activeBuild?.Status?.IsInProgress ?? false;

	internal void LoadConfigurations(IEnumerable<ProjectWorkspace.ProjectContext> contexts, string selectedName)
	{
		// Keeps only contexts whose Items value is itself a project selector.
		var projects = contexts.Select(context => context.Items).OfType<IProjectSelector>().ToArray();
		var configurationsByName = new Dictionary<string, WorkspaceConfiguration>();

		foreach (var project in projects)
		{
			// Groups loaders across projects by display name: projects A and B each with a "Debug"
			// loader give one "Debug" configuration with two entries; a null name groups under "".
			foreach (var loader in project.Items ?? Array.Empty<IProjectLoader>())
				configurationsByName.GetOrInsert(loader.DisplayName ?? "", name => new WorkspaceConfiguration(name)).entries.Add(new WorkspaceConfiguration.ProjectConfigurationPair(project, loader));
		}

		configurations = configurationsByName.Values.ToArray();

		// With no name given, the previous name is kept, so a reload preserves the choice while
		// that name still exists.
		if (selectedName == null)
			selectedName = SelectedConfigurationName;

		SelectedConfigurationName = selectedName;
		// Falls back to the first configuration when the name is unknown or null, and to null when
		// there are none; unlike the setter, this applies no entries and keeps the requested name
		// even on fallback.
		selectedConfiguration = configurationsByName.GetOrDefault(selectedName ?? "") ?? configurations.FirstOrDefault();

		OnPropertyChanged("SelectedConfiguration");
		OnPropertyChanged("Configurations");
	}

	/// <summary>
	/// Selects each entry's loader on its project again; does nothing when no configuration is
	/// selected.
	/// </summary>
	public void ApplySelection()
	{
		selectedConfiguration?.ApplyEntries();
	}

	/// <summary>
	/// Base for error-list sources; handling a message asks the workspace documents to show it, and
	/// MatchesBuild decides whether RefreshMessageSource removes the source.
	/// </summary>
	private abstract class CommandSource : PresentableBuildMessagesSource
	{
		protected readonly ProjectBuilder owner;

		public abstract bool MatchesBuild(BuildOperation build);

		protected CommandSource(ProjectBuilder owner, BuildSourceName name, string id, ErrorSourceIcon icon)
			: base(name, id, icon)
		{
			this.owner = owner;
		}

		/// <summary>The group the source is listed under in the error list's source selector (null: its own).</summary>
		public string GroupName { get; private set; }

		public void SetGroupName(string groupName) => GroupName = groupName;

		/// <summary>
		/// The source whose messages this one stands for when it is chosen: the build and quick
		/// check sources link to the combined one, so choosing either shows all messages.
		/// </summary>
		public PresentableBuildMessagesSource LinkedSource { get; private set; }

		public void SetLinkedSource(PresentableBuildMessagesSource source) => LinkedSource = source;

		public override void HandleCommand(BuildMessage3 message)
		{
			owner.mainWorkspace.Documents?.ShowBuildMessages(this, message);
		}
	}

	[CommandGroup("Project", MenuText = "_Project")]
	private class ProjectCommands : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget, ISystematicCommandTargetWithStatus
	{
		private ProjectBuilder _Builder;

		public event StatusChangedHandler<ISystematicCommandTargetWithStatus> CommandStatusChanged;

		public ProjectCommands(ProjectBuilder builder)
		{
			_Builder = builder;
		}

		/// <summary>
		/// Enabled only while the active build reports being in progress.
		/// </summary>
		public CommandAvailability CanStopBuild => !_Builder.IsBuildInProgress ? CommandAvailability.Disabled : CommandAvailability.Enabled;

		public void StartBuild(CommandContext2 context, WorkspaceCommands2 type)
		{
			// Deferred through the workspace, then builds every project of the selected
			// configuration with no callbacks.
			_Builder.mainWorkspace.RunDeferredAction(() => _Builder.RunBuild(type, null, null, null));
		}

		[VisibleCommand("Stop Active Build", CommandStatusPropertyName = "CanStopBuild")]
		public void StopActiveBuild(CommandContext2 context)
		{
			// Signals the active build, if any, with SetRunning(false); the build is neither
			// cleared nor disposed.
			_Builder.activeBuild?.SetRunning(false);
		}

		[VisibleCommand("Edit Project Properties")]
		public void EditProjectProperties(CommandContext2 context)
		{
			// OpenProjectDocument falls back to the active project again if this one's path is
			// invalid.
			var project = _Builder.projectWorkspace.GetActiveProject(true);
			_Builder.OpenProjectDocument(project);
		}
	}

	/// <summary>
	/// Abstract base for BuildStarted arguments; Started carries the command that began the run.
	/// </summary>
	public abstract class BuildStartedArgs : EventArgs
	{
		protected BuildStartedArgs()
		{
		}

		public class Started : BuildStartedArgs
		{
			public readonly WorkspaceCommands2 BuildType;

			public Started(WorkspaceCommands2 buildType)
			{
				BuildType = buildType;
			}
		}
	}

	/// <summary>
	/// A fixed error-list source over the shared tracker that reports the current active runner as
	/// its build.
	/// </summary>
	private class BuildCommand : CommandSource
	{
		private readonly MessageTracker.FilterMode filterMode;

		public BuildCommand(ProjectBuilder owner, string title, string id, ErrorSourceIcon icon, MessageTracker.FilterMode filterMode)
			: base(owner, new BuildSourceName(title), id, icon)
		{
			this.filterMode = filterMode;
		}

		/// <summary>
		/// Each request reapplies this source's filter mode to the shared tracker before returning
		/// it.
		/// </summary>
		public override BuildLogBase GetBuildLog() => owner.GetTracker(filterMode);

		public override BuildJob GetActiveBuild() => owner.activeBuild;

		/// <summary>
		/// Only the Enabled (combined) source can match, and only for the current active build.
		/// </summary>
		public override bool MatchesBuild(BuildOperation build) => build == owner.activeBuild && filterMode == MessageTracker.FilterMode.Enabled;
	}

	/// <summary>
	/// Source for one AddBuildSource operation, named after it and with a null id, so
	/// RemoveQuickCheckSourceEntry never selects it.
	/// </summary>
	private class BuildLogSource : CommandSource
	{
		private readonly SimpleBuildOperation operation;

		public BuildLogSource(ProjectBuilder owner, SimpleBuildOperation operation)
			: base(owner, operation.buildOperation, null, BuildSourceIcon)
		{
			this.operation = operation;
		}

		public override BuildJob GetActiveBuild() => operation;

		public override BuildLogBase GetBuildLog() => operation.BuildLogSource;

		public override bool MatchesBuild(BuildOperation build) => operation == build;
	}

	/// <summary>
	/// A named set of project/loader pairs; applying it selects each loader on its project.
	/// </summary>
	private class WorkspaceConfiguration : IBuildableWorkspaceConfiguration
	{
		private readonly string name;

		public string Name => name;

		/// <summary>
		/// Projects in entry order; a project that appears in several entries is listed each time.
		/// </summary>
		public IProjectSelector[] Projects => entries.ArraySelect(entry => entry.Project);

		/// <summary>
		/// Filled by LoadConfigurations.
		/// </summary>
		public List<ProjectConfigurationPair> entries = new List<ProjectConfigurationPair>();

		public WorkspaceConfiguration(string name)
		{
			this.name = name;
		}

		public void ApplyEntries()
		{
			foreach (var entry in entries)
				entry.Project.Selected = entry.Configuration;
		}

		public override string ToString()
		{
			// E.g. "Debug (2 projects)"; the count is of entries, not distinct projects.
			return string.Format("{0} ({1} projects)", Name, entries.Count);
		}

		/// <summary>
		/// Value pair compared member by member with default equality.
		/// </summary>
		public struct ProjectConfigurationPair : IEquatable<ProjectConfigurationPair>
		{
			public ProjectConfigurationPair(IProjectSelector project, IProjectLoader configuration)
			{
				Project = project;
				Configuration = configuration;
			}

			public IProjectSelector Project { get; set; }

			public IProjectLoader Configuration { get; set; }

			public override string ToString()
			{
				var builder = new StringBuilder();
				builder.Append("ProjectConfiguration { ");
				builder.Append("Project = ");
				builder.Append(Project);
				builder.Append(", Configuration = ");
				builder.Append(Configuration);
				builder.Append(" }");
				return builder.ToString();
			}

			public static bool operator !=(ProjectConfigurationPair left, ProjectConfigurationPair right) => !(left == right);

			public static bool operator ==(ProjectConfigurationPair left, ProjectConfigurationPair right) => left.Equals(right);

			public override int GetHashCode()
			{
				// Mixes both members' hash codes; a null member contributes 0.
				return EqualityComparer<IProjectSelector>.Default.GetHashCode(Project) * -1521134295 + EqualityComparer<IProjectLoader>.Default.GetHashCode(Configuration);
			}

			public override bool Equals(object obj) => obj is ProjectConfigurationPair other && Equals(other);

			public bool Equals(ProjectConfigurationPair other)
			{
				return EqualityComparer<IProjectSelector>.Default.Equals(Project, other.Project) && EqualityComparer<IProjectLoader>.Default.Equals(Configuration, other.Configuration);
			}

			/// <summary>
			/// Allows var (project, loader) = pair.
			/// </summary>
			public void Deconstruct(out IProjectSelector project, out IProjectLoader configuration)
			{
				project = Project;
				configuration = Configuration;
			}
		}
	}
}
