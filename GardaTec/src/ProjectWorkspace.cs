/*
 * Keeps the set of open projects in a workspace and saves and restores the workspace around them.
 * Projects are opened through an engine chosen by probing rules (file extension, XML root element
 * or model id) and stored by PersistentProjectID, and one of them can be marked as the startup
 * project. A WorkspaceLocation value holds where the workspace lives and derives the state
 * directory, the layout files and the workspace file path from it. ResetWorkspace flushes and
 * tears down the current location before OpenLocation loads the new location's state and then
 * opens either one folder project or every project listed in a serialized WorkspaceSnapshot.
 * Saving works the other way: the Snapshot getter lists the projects, and
 * SaveCurrentWorkspaceState writes document, debugger and preference state under the state
 * directory. StateChanged events and CommandRouter dispatches report each step, and each
 * ProjectContext reads workspace fields directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravidor.Core.Collections;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Auxiliary;
using Dravidor.IDE.Framework.Debugging;
using Dravidor.IDE.Framework.DocumentSystem;
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.IDE.Interfaces.DataStructures;
using Dravidor.IDE.Interfaces.DocumentSystem;
using Dravidor.ObjectSystem;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Documents;

/// <summary>
/// As IDocumentResolver it resolves a document to the project that scores highest for it.
/// Document-to-target lookups are memoized in targetCache until ClearDocumentCache runs.
/// </summary>
public class ProjectWorkspace : SearchBase, IDocumentResolver, SourceTargetResolver
{
	readonly ProjectFileTreeModel viewManager;
	readonly ICommandGroup projectsNode;
	readonly MainWorkspace mainWorkspace;
	readonly ProjectsRecentWorkspaceList recentWorkspaces;
	readonly DocumentManager documentManager;
	readonly ISourceContextFactory sourceContextFactory;
	readonly CommandRouter commandRouter;
	readonly ProjectModelHub projectModelHub;
	public readonly FileOpenHandler WorkspaceLocator;
	internal int revision;
	public readonly ProjectBuilder Configurations;
	/// <summary>
	/// Stays default until OpenLocation builds it from a Layout registry, and ResetWorkspace sets
	/// it back to default.
	/// </summary>
	LayoutState layoutState;
	/// <summary>
	/// The default value, with RootPath null, means no workspace is open; several members test
	/// RootPath for this.
	/// </summary>
	WorkspaceLocation location;
	/// <summary>
	/// A null value lets the StartupProject property fall back to the sole project when exactly one
	/// is open.
	/// </summary>
	ProjectContext startupProject;

	public IServiceLifecycle Observer { get; set; }

	public WorkspaceStateTracker StateTracker => stateTracker;

	public ProjectFileTreeModel ViewManager => viewManager;

	public RecentWorkspaceList.WorkspaceRecord WorkspaceDescriptor { get; private set; }

	public IValueRegistry Layout { get; set; }

	/// <summary>
	/// The key combines the engine id with the project path, so the same path opened by a different
	/// engine is a separate entry; an equal key is rejected when a project is opened.
	/// </summary>
	readonly Dictionary<PersistentProjectID, ProjectContext> projects = new Dictionary<PersistentProjectID, ProjectContext>();
	/// <summary>
	/// Not readonly because LoadCurrentWorkspaceState replaces the whole object with the loaded
	/// one, or with a fresh one on failure.
	/// </summary>
	WorkspaceStateCache stateCache = new WorkspaceStateCache();
	readonly WorkspaceStateTracker stateTracker = new WorkspaceStateTracker();
	public readonly DocumentStateCache DocumentStates = new DocumentStateCache();
	readonly IEntryInfo preferenceStore = new IEntryInfo();
	/// <summary>
	/// Caches misses as well as hits, so a path no project knows is scanned only once until
	/// ClearDocumentCache.
	/// </summary>
	readonly Dictionary<DocumentPath, TargetInfo> targetCache = new Dictionary<DocumentPath, TargetInfo>();

	public ProjectWorkspace(SystematicScope scope, MainWorkspace mainWorkspace, ProjectsRecentWorkspaceList recentWorkspaces, DocumentManager documentManager,
		ISourceContextFactory sourceContextFactory)
		: base(scope)
	{
		this.mainWorkspace = mainWorkspace;
		// The cast requires scope to be a DocumentHost; any other scope makes the constructor
		// throw InvalidCastException.
		projectModelHub = new ProjectModelHub(((DocumentHost)scope).AddChild("ProjectModelEngine", null), mainWorkspace.ProductVersion);
		WorkspaceLocator = new FileOpenHandler(this.mainWorkspace);
		viewManager = new ProjectFileTreeModel(this, mainWorkspace?.Services?.GetSelectionHolder());
		projectsNode = SystematicNode.AddTarget("Projects", null);
		this.recentWorkspaces = recentWorkspaces;
		this.documentManager = documentManager;
		this.sourceContextFactory = sourceContextFactory;
		commandRouter = new CommandRouter(this);

		// Makes the nested CommandTarget the handler for commands raised on this workspace's
		// SystematicNode.
		ErrorReporter.RegisterCommandTarget(SystematicNode, new CommandTarget(this), CommandFlags.Maximal);

		// Created last because ProjectBuilder receives this partly constructed workspace.
		Configurations = new ProjectBuilder(mainWorkspace, this);
	}

	public ProjectContext OpenProject(IFactory<ProjectBuildContext, IDocumentContainer> type, DocumentPath path, bool refreshConfigurations = true, OutputTarget probedOptions = null)
	{
		// Observer.Start is paired with the Stop in UpdateProjectOptions, which runs at the end of
		// a successful open.
		Observer?.Start();
		// With no engine given, the file is opened as plain lines so it can be probed: first by
		// extension, then by its XML root element.
		if (type == null && path.IsValid)
			using (var doc = documentManager.OpenDocument(null, path, null, OpenOptions.Activate, new LinesDocumentView.LinesViewFactory()))
			{
				type = FindEngineByFilename(path);
				if (type == null)
				{
					//Last try: let the document object decide
					try
					{
						// Any failure here, such as text that is not XML, is swallowed so that
						// type stays null and the exception below reports the path.
						if (!(doc?.Document is LinesDocumentView data))
							throw new Exception("Failed to open " + path);
						var xdoc = new System.Xml.XmlDocument();
						xdoc.LoadXml(string.Join("\n", data.Lines));
						type = FindEngineByXmlElement(xdoc);
					}
					catch
					{
					}
				}

				if (type == null)
					throw new Exception("Don't know how to open " + path);
				// A folder engine is rooted at the directory holding the probed file, so the path
				// moves up one level.
				if (type.GetMetadata().ID == "builtin:folder")
					path = path.Parent();
			}

		// Passing a null cache name makes the private overload generate a unique state
		// subdirectory name.
		var lp = OpenProject(type, path, null, probedOptions);
		// OpenProjects passes false so configurations are refreshed once after its loop instead of
		// once per project.
		if (refreshConfigurations)
			RefreshConfigurations();
		UpdateProjectOptions();
		return lp;
	}

	/// <summary>
	/// Returns how many projects were newly added. Paths already open, or repeated earlier in the
	/// same array, are skipped, and a path that fails is reported while the loop moves on to the
	/// next.
	/// </summary>
	public int OpenProjects(DocumentPath[] paths)
	{
		Observer?.Start();
		int added = 0;
		var added_paths = projects.Values.Select(p => p.Path).ToHashSet2();
		foreach (var p in paths ?? Array.Empty<DocumentPath>())
		{
			try
			{
				if (added_paths.Contains(p))
					continue;
				// A null result (no engine found on the private path) is not counted as added.
				var prj = OpenProject(null, p, false);
				if (prj == null)
					continue;
				added++;
				added_paths.Add(prj.Path);
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(this, ex, "failed to add project " + p);
			}
		}

		RefreshConfigurations();
		UpdateProjectOptions();
		return added;
	}

	/// <summary>
	/// Runs when a project's selector raises SelectionChanged: configurations are reloaded with no
	/// preselected name and the builder's selection is then applied.
	/// </summary>
	void SetDefaultProjectsConfiguration()
	{
		Configurations.LoadConfigurations(projects.Values, null);
		Configurations.ApplySelection();
		UpdateProjectOptions();
	}

	/// <summary>
	/// Ends the Observer span opened by Start and tells listeners that the project options were
	/// cleared.
	/// </summary>
	void UpdateProjectOptions()
	{
		Observer?.Stop();
		StateChanged?.Invoke(this, new SelectionEventArgs.ClearedEventArgs());
	}

	/// <summary>
	/// Scans every probing rule of every project engine and keeps the engine whose matching rule
	/// scores highest. The comparison is strictly greater, so on a tie the first engine found wins,
	/// and a rule scoring 0 or less can never be chosen. Example: matching rules scoring 3 and then
	/// 5 select the second engine, and a later match scoring 5 does not replace it.
	/// </summary>
	IFactory<ProjectBuildContext, IDocumentContainer> FindEngine<T1>(Func<T1, bool> acceptor)
		where T1 : ComponentRegistrySnapshot.ProbingRule
	{
		var processors = mainWorkspace.Build.EnumerateComponents<ProjectBuildContext, IDocumentContainer>(true);
		//We pick the processor with the highest scoring probing rule that matches
		int bestScore = 0;
		IFactory<ProjectBuildContext, IDocumentContainer> best = null;
		foreach (var proc in processors)
		{
			foreach (var rule in proc.GetMetadata().ProbingRules)
			{
				if (rule is T1 t1 && acceptor(t1) && t1.Score > bestScore)
				{
					best = proc;
					bestScore = t1.Score;
				}
			}
		}

		return best;
	}

	IFactory<ProjectBuildContext, IDocumentContainer> FindEngineByXmlElement(System.Xml.XmlDocument xdoc)
	{
		// Each ';'-separated entry is compared with the root element name ignoring case, so
		// "Project;Solution" matches a root named project; a null ElementNames matches nothing.
		var je = xdoc.DocumentElement.Name;
		return FindEngine<ComponentRegistrySnapshot.ProbingRule.ByElementName>(
			rule => { foreach (var tag in rule.ElementNames?.Split(';') ?? Array.Empty<string>()) if (StringComparer.OrdinalIgnoreCase.Compare(tag, je) == 0) return true; return false; });
	}

	IFactory<ProjectBuildContext, IDocumentContainer> FindEngineByFilename(DocumentPath path)
	{
		// Without an extension no rule can match, so probing stops here and the caller falls back
		// to XML probing.
		var ext = path.Extension;
		if (string.IsNullOrEmpty(ext))
			return null;
		return FindEngine<ComponentRegistrySnapshot.ProbingRule.ByExtension>(
			rule => { foreach (var p in rule.Extensions?.Split(';') ?? Array.Empty<string>()) if (string.Equals(p, ext, StringComparison.OrdinalIgnoreCase)) return true; return false; });
	}

	/// <summary>
	/// Model ids must match exactly, case-sensitively.
	/// </summary>
	IFactory<ProjectBuildContext, IDocumentContainer> FindEngineByModelId(string frameworkID)
	{
		return FindEngine<ComponentRegistrySnapshot.ProbingRule.ByReconstructedModel>
			(rule => rule.ModelID == frameworkID);
	}

	/// <summary>
	/// A null engine returns null rather than throwing. When no workspace exists yet, an implicit
	/// one is created beside the project: C:\p\app.proj gives C:\p\app.sysworkspace, with root C:\p
	/// and name app. This must happen before the ProjectContext is built, because its constructor
	/// combines location.StateDirectory with the subdirectory and Path.Combine throws on null.
	/// </summary>
	ProjectContext OpenProject(IFactory<ProjectBuildContext, IDocumentContainer> type, DocumentPath path, string cache_name, OutputTarget probedoptions = null)
	{
		if (type == null)
			return null;

		if (location.RootPath == null)
		{
			var fn = Path.ChangeExtension(path.FullPath, ".sysworkspace");
			InitializeWorkspace(fn);
		}

		if (cache_name == null)
			cache_name = GetUniqueProjectCacheName(
				projects.Values.Select(p => p.SubdirectoryName).ToHashSet2(StringComparer.OrdinalIgnoreCase),
				path.FullPath);

		// The context exists before the project so that CreateProjectDocument can hand the engine
		// a build context tied to it.
		var lp = new ProjectContext(this, new PersistentProjectID(type.GetMetadata().ID, path), cache_name, probedoptions);
		var prj = type.Create(lp.CreateProjectDocument(path));
		if (prj == null)
			throw new Exception("Failed to load " + path.FullPath);
		try
		{
			// The duplicate check runs after the engine has built the project, so a duplicate is
			// built and then disposed by the catch below.
			if (projects.ContainsKey(lp.ProjectId))
				throw new Exception("This project is already added to the workspace");
			lp.AttachProject(prj);

			projects[lp.ProjectId] = lp;
			recentWorkspaces.AddOpenedWorkspaceFile(lp.Path, location.DisplayPath);
		}
		catch
		{
			// The project built above is disposed before the exception is rethrown to the caller.
			prj.Dispose();
			throw;
		}

		// The tree and listeners learn about the project only after it has been registered
		// successfully.
		ViewManager.AddProject(lp, null);
		StateChanged?.Invoke(this, new SelectionEventArgs.ItemSelectedEventArgs(lp));
		return lp;
	}

	/// <summary>
	/// Returns null for an unknown id, otherwise whatever layout ViewManager.RemoveProject returns.
	/// ItemChanged is raised before removal and ItemRemoved after it, and configurations are
	/// reloaded before the context is disposed.
	/// </summary>
	public SequenceNumber CloseProject(PersistentProjectID id)
	{
		if (!projects.TryGetValue(id, out var ctx))
			return null;
		Observer?.Start();
		StateChanged?.Invoke(this, new SelectionEventArgs.ItemChangedEventArgs(ctx));

		var layout = ViewManager.RemoveProject(ctx);
		projects.Remove(id);
		Configurations.LoadConfigurations(projects.Values, null);
		ctx.Dispose();

		// Closing the startup project hands the role to the first remaining project that is a
		// session. If there is none, no project is the startup project.
		if (startupProject == ctx)
		{
			startupProject = null;
			// Redo is the member that writes startupProject and refreshes the tree markers.
			projects.Values.FirstOrDefault(c => c.Items is IProjectSession)?.Redo();
		}
		StateChanged?.Invoke(this, new SelectionEventArgs.ItemRemovedEventArgs(ctx));
		UpdateProjectOptions();
		return layout;
	}

	/// <summary>
	/// Builds a state subdirectory name from the project path. If it is taken, a counter is
	/// appended: with "app" occupied it tries app2, app3 and so on up to app999, then falls back to
	/// a random GUID. Callers pass sets with a case-insensitive comparer, so names differing only
	/// in case count as taken.
	/// </summary>
	static string GetUniqueProjectCacheName(HashSet<string> occupied, string projectpath)
	{
		var name = NameSanitizer.MakeSafeFileName(projectpath);
		if(name ==null)
			name = Guid.NewGuid().ToString();
		if (!occupied.Contains(name))
			return name;
		for (int i = 2; i < 1000; i++)
		{
			var suggestion = name + i;
			if (!occupied.Contains(suggestion))
				return suggestion;
		}
		return Guid.NewGuid().ToString();
	}

	/// <summary>
	/// Prefers the workspace file's name; for a folder workspace rooted at C:\w\proj it returns
	/// "proj", and it returns null when no workspace is open.
	/// </summary>
	public string WorkspaceName
	{
		get
		{
			if (location.Name != null)
				return location.Name;
			if (location.RootPath != null)
				return Path.GetFileNameWithoutExtension(location.RootPath);
			return null;
		}
	}

	public event EventHandler Cleared;
	public event TypedEventHandler<ProjectWorkspace, SelectionEventArgs> StateChanged;

	internal void ApplyLayoutChange(DockPerspective perspective)
	{
		// layoutState is a mutable struct in a non-readonly field, so this call updates the field
		// in place.
		layoutState.ApplyMode(perspective, Layout);
	}

	/// <summary>
	/// The order matters here. Flushing runs first, while location still points at the old
	/// workspace, so state is saved there. Projects are then disposed and the location swapped
	/// before Cleared and the tree, document and debugger resets run. Close and Dispose call this
	/// with a default location.
	/// </summary>
	void ResetWorkspace(WorkspaceLocation newLocation)
	{
		Observer?.Start();
		FlushWorkspace();
		var layout = Layout;
		if (layout != null)
			layout.Handler = null;

		foreach (var project in projects.Values)
			project.Dispose();
		projects.Clear();
		// Reloading with the now empty set keeps the builder from holding disposed projects.
		Configurations.LoadConfigurations(projects.Values, null);

		location = newLocation;
		sourceContextFactory?.Reset();
		WorkspaceDescriptor = recentWorkspaces.GetEntry(newLocation.DisplayPath);
		Cleared?.Invoke(this, EventArgs.Empty);
		recentWorkspaces.Save();
		ViewManager.ResetTree();
		DocumentStates.ResetStates();
		mainWorkspace.debugger.ResetDebugView();
		layoutState = default(LayoutState);
		startupProject = null;
		NotifyLocationChanged();
		UpdateProjectOptions();
	}

	/// <summary>
	/// Raises NameChanged first, then dispatches Closed when no root is set and Opened with the
	/// root path otherwise, through CommandRouter.CommandRaised.
	/// </summary>
	void NotifyLocationChanged()
	{
		StateChanged?.Invoke(this, new SelectionEventArgs.NameChangedEventArgs(location.RootPath, location.StateDirectory));
		if (location.RootPath == null)
		{
			commandRouter.Dispatch(new WorkspaceEvent.Closed());
			return;
		}

		commandRouter.Dispatch(new WorkspaceEvent.Opened(location.RootPath));
	}

	public void Close()
	{
		ResetWorkspace(default(WorkspaceLocation));
	}

	/// <summary>
	/// A named location must have its workspace file on disk, otherwise FileNotFoundException is
	/// thrown before anything is reset. The new location's saved state is loaded before any project
	/// is opened.
	/// </summary>
	void OpenLocation(WorkspaceLocation newLocation, bool prompt)
	{
		if (!string.IsNullOrEmpty(newLocation.Name) && !File.Exists(newLocation.WorkspaceFilePath))
			throw new FileNotFoundException("Missing " + newLocation.WorkspaceFilePath);

		ResetWorkspace(newLocation);
		LoadCurrentWorkspaceState();

		if (newLocation.IsFolder)
		{
			// For a folder, the engine comes from the model id of the options TryOpenFile returns,
			// falling back to the builtin folder engine; if neither exists, no project is opened.
			var options = WorkspaceLocator.TryOpenFile(newLocation.RootPath, prompt);
			IFactory<ProjectBuildContext, IDocumentContainer> type = null;
			if (options != null)
				type = FindEngineByModelId(options.GetModelId());
			if (type == null)
				type = mainWorkspace.Build.FindComponent<ProjectBuildContext, IDocumentContainer>("builtin:folder");
			if (type != null)
				OpenProject(type, new DocumentPath(newLocation.RootPath, null, null), true, options);
		}
		else
		{
			// The Snapshot setter opens every project the workspace file lists.
			var snapshot = ConfigSerializer.Load<WorkspaceSnapshot>(location.WorkspaceFilePath, Array.Empty<Type>());
			Snapshot = snapshot;
		}

		StateChanged?.Invoke(this, new SelectionEventArgs.PathChangedEventArgs(newLocation.RootPath, newLocation.StateDirectory));
		// A failure to attach the layout handler is reported and does not abort opening the
		// workspace.
		try
		{
			var layout = Layout;
			if (layout != null)
			{
				layout.Handler = layout.CreateHandler(location.GetLayoutPath(false));
				layoutState = new LayoutState(layout, location);
			}
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(this, ex, "failed to load GUI state");
		}

		RefreshConfigurations();
		StateChanged?.Invoke(this, new SelectionEventArgs.TextChangedEventArgs2(newLocation.RootPath, newLocation.StateDirectory));
	}

	/// <summary>
	/// The getter writes one ProjectReference per open project. CacheSubdirectory is the last
	/// component of the project's state directory, so reloading reuses the same state folder.
	/// </summary>
	WorkspaceSnapshot Snapshot
	{
		get
		{
			var snapshot = new WorkspaceSnapshot();
			snapshot.RootFolder.Items = new List<WorkspaceSnapshot.Item>();
			foreach (var kv in projects)
			{
				snapshot.RootFolder.Items.Add(new WorkspaceSnapshot.ProjectReference
				{
					TargetID = kv.Key.Path.TargetID,
					RelativePath = kv.Value.GetRelativePath(),
					Type = kv.Value.ProjectId.Type,
					CacheSubdirectory = FileNameHelper.GetLastComponent(kv.Value.StateDirectory)
				});
			}

			snapshot.SelectedConfiguration = Configurations.SelectedConfigurationName;
			snapshot.StartupProject = startupProject?.GetStartupSummary();
			return snapshot;
		}
		set
		{
			// Flattens nested snapshot folders into one list of references.
			var references = value.RootFolder.GetAllItemsRecursively().OfType<WorkspaceSnapshot.ProjectReference>().ToArray();
			HashSet<string> occupied = null;
			Tutorial = value.Tutorial;
			startupProject = null;
			foreach (var reference in references)
			{
				try
				{
					var resolved = reference.Resolve(location.RootPath);
					// Only references without a cache name get one. The set of names already used
					// by references in this snapshot is built once, the first time it is needed.
					if (string.IsNullOrEmpty(reference.CacheSubdirectory))
					{
						if (occupied == null)
							occupied = references.Select(r => r.CacheSubdirectory).WhereNotNull().ToHashSet2(StringComparer.OrdinalIgnoreCase);
						reference.CacheSubdirectory = GetUniqueProjectCacheName(occupied, reference.RelativePath);
					}

					try
					{
						// An unknown type throws into the catch below, which retries with an
						// UnresolvedReferenceFactory built from the resolved reference and the
						// exception. A failure of that retry, or of resolving the reference at
						// all, is ignored so the remaining references still load.
						var type = mainWorkspace.Build.FindComponent<ProjectBuildContext, IDocumentContainer>(reference.Type) ?? throw new Exception("Unknown project type: " + reference.Type);
						var project = OpenProject(type, resolved.Path, reference.CacheSubdirectory, null);
						string startupPath = value.StartupProject?.RelativePath;
						// The startup project is matched by comparing its path relative to the
						// workspace root.
						if (startupPath != null && project.GetRelativePath() == startupPath)
							startupProject = project;
					}
					catch (Exception ex)
					{
						try
						{
							OpenProject(new UnresolvedReferenceItem.UnresolvedReferenceFactory(resolved, ex), resolved.Path, reference.CacheSubdirectory, null);
						}
						catch
						{
						}
					}
				}
				catch
				{
				}
			}

			// The saved configuration name is applied only after all projects are loaded.
			Configurations.LoadConfigurations(projects.Values, value.SelectedConfiguration);
		}
	}

	/// <summary>
	/// With exactly one project that project is returned. Otherwise the project owning the active
	/// document view wins, and failing that the first project in the dictionary. The focused case
	/// returns directly, and the throw happens only when no project exists and throwIfNone is set.
	/// </summary>
	public ActiveProjectInfo GetActiveProject(bool throwIfNone)
	{
		ProjectContext project;
		if (projects.Count == 1)
			project = projects.First().Value;
		else
		{
			var focused = ((mainWorkspace.activeDocument.GetActiveView() as IDockableDocumentView)?.DocumentObject.OwningProject as IDocumentContainer)?.Navigation as ProjectContext;
			if (focused != null)
				return new ActiveProjectInfo(focused.Items, focused.ProjectId);
			project = projects.Values.FirstOrDefault();
		}

		if (project == null && throwIfNone)
			throw new Exception("No project is currently active");

		return new ActiveProjectInfo(project?.Items, project == null ? default(PersistentProjectID) : project.ProjectId);
	}

	public string ActiveProjectName
	{
		get
		{
			// A session's Source is preferred; otherwise the name is the project output's label,
			// or null when there is no startup project.
			var prj = StartupProject?.Items;
			if (prj is IProjectSession session)
			{
				var source = session.Source;
				if (source != null)
					return source;
			}

			if (prj == null)
				return null;
			return prj.Output?.Label;
		}
	}

	/// <summary>
	/// Uses the explicit or sole startup project, and otherwise defers to GetActiveProject.
	/// </summary>
	public ActiveProjectInfo GetCurrentProject(bool throwIfNone)
	{
		var project = StartupProject;
		if (project != null)
			return new ActiveProjectInfo(project.Items, project.ProjectId);
		return GetActiveProject(throwIfNone);
	}

	ProjectContext StartupProject
	{
		get
		{
			var rv = startupProject;
			// With two or more projects and none marked, the result is null.
			if (rv == null && projects.Count == 1)
				rv = projects.FirstOrDefault().Value;
			return rv;
		}
	}

	internal ProjectContext[] ProjectList => projects.Values.ToArray();

	internal UiDispatcher Dispatcher => mainWorkspace.ProductVersion;

	/// <summary>
	/// ArraySelect gives a new array, so callers get a copy of the list at the moment of the call.
	/// </summary>
	public IDocumentContainer[] ProjectObjects => projects.Values.ArraySelect(p => p.Items);
	public IDocumentContainer[] Projects => ProjectObjects;

	/// <summary>The breakpoints of the debugger, which the workspace state saves and restores.</summary>
	public BreakpointManager3 BreakpointManager => mainWorkspace.debugger.Breakpoints;

	/// <summary>Where the workspace is: its identity (DisplayPath) is the path it is shown and recorded by.</summary>
	internal WorkspaceLocation GetLocation() => location;

	public bool HasProjects => projects.Count > 0;

	public string WorkspacePath => location.DisplayPath;

	public TutorialSummary Tutorial { get; private set; }

	public IWorkspaceCommandSource Commands => commandRouter;

	public DockPerspective CurrentLayout => layoutState.Mode;

	public void OpenWorkspaceFile(string path, bool prompt)
	{
		OpenLocation(WorkspaceLocation.FromDirectory(path), prompt);
	}

	public void OpenWorkspaceFolder(string path, bool prompt)
	{
		OpenLocation(WorkspaceLocation.FromFile(path), prompt);
	}

	/// <summary>
	/// Model subscriptions are always cleared. Nothing is saved when no workspace is open or a
	/// tutorial is loaded, and the layout is written only while the debugger is inactive.
	/// </summary>
	void FlushWorkspace()
	{
		projectModelHub.ClearSubscriptions();
		if (location.RootPath == null)
			return;
		if (Tutorial != null)
			return;

		if (!mainWorkspace.debugger.IsActive)
		{
			Layout?.Handler?.Handle(location.GetLayoutPath(false));
			layoutState.SaveLayout(location);
		}

		SaveWorkspace();
	}

	internal void PersistLayout()
	{
		layoutState.SaveLayout(location);
	}

	[Synchronized]
	public IPageCollectionSource<T1> GetSettingsSource<T1>() where T1 : class, new() => GetPreferenceStore<T1>();

	/// <summary>
	/// Both GetSettingsSource and CommandRouter.GetCommandHandler end up here, so they share one
	/// preferenceStore.
	/// </summary>
	public IPageCollectionSource<T1> GetPreferenceStore<T1>() where T1 : class, new()
	{
		return preferenceStore.GetStore<T1>();
	}

	/// <summary>
	/// The state file is always saved. The workspace file is written for a file workspace, or for a
	/// folder whose snapshot IsSubstantial; a folder has no WorkspaceFilePath, so C:\w is saved as
	/// C:\w\w.sysworkspace.
	/// </summary>
	public void SaveWorkspace()
	{
		var snapshot = Snapshot;
		SaveCurrentWorkspaceState();
		if (!location.IsFolder || snapshot.IsSubstantial)
		{
			Directory.CreateDirectory(location.RootPath);
			ConfigSerializer.Save(snapshot, location.WorkspaceFilePath ?? location.DefaultWorkspaceFile, Array.Empty<Type>());
		}

		mainWorkspace.SaveSettings();
	}

	/// <summary>
	/// Kept in stateCache so the flag is written and reloaded with the rest of the workspace state.
	/// </summary>
	public bool RecordDebugSessions
	{
		get => stateCache?.RecordDebugSessions ?? false;
		set => stateCache.RecordDebugSessions = value;
	}

	public bool ShowDisassemblyOnFirstStop
	{
		get => stateCache?.ShowDisassemblyOnFirstStop ?? false;
		set => stateCache.ShowDisassemblyOnFirstStop = value;
	}

	/// <summary>
	/// Listeners receive the preferenceStore through ValueChangedEventArgs before it is serialized
	/// into the cache. Errors are reported, not thrown, so a failed save does not stop closing or
	/// switching workspaces.
	/// </summary>
	void SaveCurrentWorkspaceState()
	{
		try
		{
			stateCache.Cleanup();

			ViewManager.OnWorkspaceRefreshed(location.StateDirectory, stateCache);
			stateCache.DocumentStates = DocumentStates.SnapshotStates();

			StateChanged?.Invoke(this, new SelectionEventArgs.ValueChangedEventArgs(location.StateDirectory, preferenceStore));

			stateCache.Preferences = preferenceStore.SaveNode("Preferences", true);
			stateCache.Breakpoints = mainWorkspace.debugger.Breakpoints.GetRecords();
			stateCache.ExpressionSheets = mainWorkspace.debugger.expressionCache.SaveSheets();
			stateCache.ExpressionGraphs = mainWorkspace.debugger.SessionController.Watches.SaveManagerState();
			stateCache.RecordDebugSessions = RecordDebugSessions;
			// The file is written only when a root exists, since StateDirectory is null otherwise.
			if (location.StateDirectory != null)
			{
				Directory.CreateDirectory(location.StateDirectory);
				ConfigSerializer.Save(stateCache, Path.Combine(location.StateDirectory, WorkspaceFileNames.WorkspaceStateFileName), Array.Empty<Type>());
			}
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(this, ex, "failed to save project state cache");
		}
	}

	/// <summary>
	/// Callers must set location first: Path.Combine throws if StateDirectory is null. A missing
	/// file leaves the current cache in place, while a corrupt one is reported and replaced with an
	/// empty cache, which is then restored into documents, tree, debugger and preferences.
	/// </summary>
	void LoadCurrentWorkspaceState()
	{
		var fn = Path.Combine(location.StateDirectory, WorkspaceFileNames.WorkspaceStateFileName);
		try
		{
			if (File.Exists(fn))
				stateCache = ConfigSerializer.Load<WorkspaceStateCache>(fn, Array.Empty<Type>());
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(this, ex, "failed to load " + fn);
			stateCache = new WorkspaceStateCache();
		}

		DocumentStates.RestoreStates(stateCache.DocumentStates);
		ViewManager.OnWorkspaceLoaded(location.StateDirectory, stateCache);
		mainWorkspace.debugger.Breakpoints.Restore(stateCache.Breakpoints, true);
		mainWorkspace.debugger.expressionCache.LoadSheets(stateCache.ExpressionSheets);
		mainWorkspace.debugger.SessionController.Watches.LoadManagerState(stateCache.ExpressionGraphs);

		preferenceStore.Restore(stateCache.Preferences);
	}

	public override void Dispose()
	{
		// The reset flushes the current workspace first, so disposing saves state before the hub
		// and tree are disposed.
		ResetWorkspace(default(WorkspaceLocation));
		projectModelHub.Dispose();
		ViewManager.Dispose();
	}

	public IDocumentContainer GetProjectObject(PersistentProjectID id) => projects.GetOrDefault(id)?.Items;

	/// <summary>
	/// Sets only the location, the recent-list entry and the tree; it loads no state and opens no
	/// projects. It is used for the implicit workspace created when a project opens with none
	/// present.
	/// </summary>
	public void InitializeWorkspace(string fn)
	{
		if (fn == null)
			throw new ArgumentNullException(nameof(fn));
		location = WorkspaceLocation.FromFile(fn);
		WorkspaceDescriptor = recentWorkspaces.GetEntry(fn);
		ViewManager.RefreshTree();
		NotifyLocationChanged();
		recentWorkspaces.Save();
	}

	public RecentWorkspaceList.WorkspaceRecord[] GetRecentWorkspaces()
	{
		return recentWorkspaces.GetListOfRecentWorkspaces();
	}

	public void AddRecentFile(RecentWorkspaceList.WorkspaceRecord ws, RecentWorkspaceList.FileRecord fi)
	{
		recentWorkspaces.UpdateFileDetailsOnSave(ws, fi);
	}

	/// <summary>
	/// Every project scores the document and the highest score wins. A negative best score, or no
	/// projects, returns null, and score is -1 when there are no projects. GetScore maps exceptions
	/// to int.MinValue, so a failing project never wins.
	/// </summary>
	ProjectContext GetProjectConfigurationForDocument(DocumentPath document, out int score)
	{
		EnsureInitialized();
		var best = projects.Values.Select(p => new ProjectScore<ProjectContext, int>(p, p.GetScore(document)))
			.OrderByDescending(c => c.Score)
			.FirstOrDefault();

		score = best?.Score ?? -1;
		if (best == null || best.Score < 0)
			return null;

		return best.Project;
	}

	public IDocumentContainer GetProjectForDocument(DocumentPath document, out int pScore)
	{
		return GetProjectConfigurationForDocument(document, out pScore)?.Items;
	}

	IItemProvider IDocumentResolver.Resolve(DocumentPath document)
	{
		return GetProjectConfigurationForDocument(document, out _);
	}

	public PromptLookupOptions CreateWorkspaceReference()
	{
		return new PromptLookupOptions(location.RootPath, location.WorkspaceFileName);
	}

	/// <summary>
	/// Writes a workspace with a single folder project at "." plus the tutorial summary, named
	/// after the directory: D:\t\demo produces D:\t\demo\demo.sysworkspace.
	/// </summary>
	public void CreateWorkspaceFile(WorkspaceImportSnapshot data)
	{
		var snapshot = new WorkspaceSnapshot
		{
			RootFolder = {Items = new List<WorkspaceSnapshot.Item>(1) {new WorkspaceSnapshot.ProjectReference {Type = "builtin:folder", RelativePath = "."}}},
			Tutorial = data.Tutorial
		};
		ConfigSerializer.Save(snapshot, Path.Combine(data.WorkspaceDir,
			Path.GetFileNameWithoutExtension(data.WorkspaceDir) + ".sysworkspace"), Array.Empty<Type>());
	}

	/// <summary>
	/// Returns true only when the first line starts with "&lt;?xml" and the root element matches
	/// some engine's element-name rule; any error is reported and gives false.
	/// </summary>
	public bool IsWorkspaceFile(DocumentPath path)
	{
		try
		{
			using (var lease = documentManager.OpenDocument(null, path, null, OpenOptions.Activate, new LinesDocumentView.LinesViewFactory()))
			{
				if (!(lease?.Document is LinesDocumentView data))
					throw new Exception("Failed to open " + path);
				if (data.Lines.FirstOrDefault()?.StartsWith("<?xml") == true)
				{
					var xdoc = new System.Xml.XmlDocument();
					xdoc.LoadXml(string.Join("\n", data.Lines));
					if (FindEngineByXmlElement(xdoc) != null)
						return true;
				}

				return false;
			}
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(this, ex, "failed to probe " + path);
			return false;
		}
	}

	/// <summary>
	/// Projects without IProjectSelector pass. The loop stops at the first selector whose Select
	/// returns anything other than true.
	/// </summary>
	public bool CheckAllProjects(bool clean)
	{
		foreach (var proj in projects.Values)
			if (proj.Items is IProjectSelector selector && selector.Select(clean) != true)
				return false;
		return true;
	}

	/// <summary>
	/// Throws when prj is null or its Navigation is not a ProjectContext; otherwise makes that
	/// context the startup project.
	/// </summary>
	public void ActivateProjectContext(IDocumentContainer prj) => (prj?.Navigation as ProjectContext ?? throw new Exception("Missing project context")).Redo();

	void HandleBuildCompletion(DebugStartKind kind, IProjectSession prj)
	{
		mainWorkspace.debugger.StartDebugging2(kind, prj);
	}

	internal void ClearDocumentCache()
	{
		targetCache.Clear();
	}

	/// <summary>
	/// Answers from the cache first, then from the first project index that returns non-null info.
	/// A miss is stored as TargetInfo(null, null) and served from the cache afterwards.
	/// </summary>
	public TargetInfo ResolveDocumentLocation(DocumentPath path)
	{
		if (targetCache.TryGetValue(path, out var info))
			return info;

		foreach (var project in projects.Values)
		{
			if (project.Items is IDocumentIndex index)
			{
				info = index.GetDocumentInfo(path);
				if (info != null)
					break;
			}
		}

		if (info == null)
			info = new TargetInfo(null, null);

		targetCache[path] = info;
		return info;
	}

	public void RefreshConfigurations()
	{
		Configurations.LoadConfigurations(projects.Values, null);
	}

	[CommandGroup("Global.Workspace")]
	public class CommandTarget : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
	{
		private ProjectWorkspace _Workspace;

		public CommandTarget(ProjectWorkspace workspace)
		{
			_Workspace = workspace;
		}
	}

	/// <summary>
	/// Holds one saved layout per perspective. The debug layout is looked up from its file when the
	/// state is built, while the normal layout starts as null.
	/// </summary>
	struct LayoutState
	{
		ISaveable normalLayout;
		ISaveable debugLayout;
		DockPerspective mode;

		public LayoutState(IValueRegistry registry, WorkspaceLocation location)
		{
			normalLayout = null;
			mode = DockPerspective.Normal;
			debugLayout = registry.Lookup(location.GetLayoutPath(true));
		}

		public DockPerspective Mode => mode;

		/// <summary>
		/// With no registry only the mode changes. Otherwise the current mode's layout is
		/// transformed and stored back in that mode's slot, then the new mode is applied with it.
		/// Example: going from Normal to Debug sets normalLayout to the transformed layout and
		/// calls Apply(Debug, saved, debugLayout).
		/// </summary>
		internal void ApplyMode(DockPerspective newMode, IValueRegistry registry)
		{
			if (registry == null)
			{
				mode = newMode;
				return;
			}

			var saved = registry.Transform(mode == DockPerspective.Debug ? debugLayout : normalLayout, true);
			if (mode == DockPerspective.Debug)
				debugLayout = saved;
			else
				normalLayout = saved;

			mode = newMode;
			if (mode == DockPerspective.Debug)
			{
				registry.Apply(mode, saved, debugLayout);
				return;
			}

			registry.Apply(mode, saved, normalLayout);
		}

		public void SaveLayout(WorkspaceLocation location)
		{
			// Only the debug layout is written here.
			debugLayout?.SaveToFile(location.GetLayoutPath(true));
		}
	}

	/// <summary>
	/// The default value means no workspace is open. A location without a Name is a folder
	/// workspace.
	/// </summary>
	internal struct WorkspaceLocation
	{
		public string RootPath;
		public string Name;
		public bool UseDirectoryName;

		public bool IsFolder => string.IsNullOrEmpty(Name);

		public string StateDirectory
		{
			get
			{
				if (RootPath == null)
					return null;
				var name = Name;
				// A workspace file found as the directory's default shares the directory's state
				// folder. For example, C:\w\w.sysworkspace keeps its state in
				// C:\w\.dravidoride\_thisdir_.
				if (UseDirectoryName)
					name = null;
				return Path.Combine(RootPath, ".dravidoride", name ?? WorkspaceFileNames.ThisDirectoryName);
			}
		}

		public string GetLayoutPath(bool debug)
		{
			// Requires a root: with RootPath null, StateDirectory is null and Path.Combine throws
			// ArgumentNullException.
			return Path.Combine(StateDirectory, debug ? WorkspaceFileNames.DebugLayoutFileName : WorkspaceFileNames.LayoutFileName);
		}

		/// <summary>
		/// Folder workspaces have no file, so this and WorkspaceFileName return null for them.
		/// </summary>
		public string WorkspaceFilePath
		{
			get
			{
				if (!IsFolder)
					return Path.Combine(RootPath, Name + ".sysworkspace");
				return null;
			}
		}

		public string WorkspaceFileName
		{
			get
			{
				if (!IsFolder)
					return Name + ".sysworkspace";
				return null;
			}
		}

		/// <summary>
		/// An explicitly named workspace file is shown by its file path; folder workspaces and
		/// directory-default files are shown by their root directory.
		/// </summary>
		public string DisplayPath
		{
			get
			{
				if (!IsFolder && !UseDirectoryName)
					return WorkspaceFilePath;
				return RootPath;
			}
		}

		/// <summary>
		/// Example: C:\w\a.sysworkspace gives root C:\w and name a.
		/// </summary>
		public static WorkspaceLocation FromFile(string path)
		{
			return new WorkspaceLocation {RootPath = Path.GetDirectoryName(path), Name = Path.GetFileNameWithoutExtension(path)};
		}

		/// <summary>
		/// Example: root C:\w gives C:\w\w.sysworkspace.
		/// </summary>
		public string DefaultWorkspaceFile => Path.Combine(RootPath, Path.GetFileNameWithoutExtension(RootPath) + ".sysworkspace");

		/// <summary>
		/// Switches to the default file's location when that file exists, flagged with
		/// UseDirectoryName; IO errors are ignored and the plain folder location is kept.
		/// </summary>
		public static WorkspaceLocation FromDirectory(string dir)
		{
			var result = new WorkspaceLocation {RootPath = dir};
			try
			{
				if (File.Exists(result.DefaultWorkspaceFile))
				{
					result = FromFile(result.DefaultWorkspaceFile);
					result.UseDirectoryName = true;
				}
			}
			catch
			{
			}

			return result;
		}
	}

	public struct ActiveProjectInfo
	{
		public readonly IDocumentContainer Project;
		public readonly PersistentProjectID ProjectId;

		public ActiveProjectInfo(IDocumentContainer project, PersistentProjectID projectId)
		{
			Project = project;
			ProjectId = projectId;
		}
	}

	/// <summary>
	/// Forwards WorkspaceEvent dispatches to CommandRaised subscribers and hands preference stores
	/// out through the workspace.
	/// </summary>
	class CommandRouter : IWorkspaceCommandSource, IPreferenceProvider
	{
		readonly ProjectWorkspace workspace;

		public CommandRouter(ProjectWorkspace workspace)
		{
			this.workspace = workspace;
		}

		public PromptLookupOptions Location => workspace.CreateWorkspaceReference();

		public event TypedEventHandler<IWorkspaceCommandSource, WorkspaceEvent> CommandRaised;

		public IPageCollectionSource<T1> GetCommandHandler<T1>() where T1 : class, new()
		{
			return workspace.GetPreferenceStore<T1>();
		}

		public void Dispatch(WorkspaceEvent e)
		{
			CommandRaised?.Invoke(this, e);
		}
	}

	/// <summary>
	/// Wraps one loaded project. StateDirectory is fixed when the context is constructed, from the
	/// workspace state directory and the subdirectory name, so later location changes do not move
	/// it.
	/// </summary>
	public class ProjectContext : IEditorCommands, IDisposable, IItemProvider
	{
		readonly ProjectWorkspace workspace;
		readonly ProjectModelHub.ProjectModelSubscriber subscription;
		public readonly PersistentProjectID ProjectId;
		public readonly string StateDirectory;
		public string SubdirectoryName;
		readonly OutputTarget probedOptions;
		IDocumentContainer items;
		ProjectTreeNode projectView;

		public IDocumentContainer Items
		{
			get { return items; }
			private set { items = value; }
		}

		public StringList ProjectFiles
		{
			get
			{
				if (Items != null)
					return new StringList(new string[] {Items.Output.Label});
				return default(StringList);
			}
		}

		public IProjectItem GetItem(int index)
		{
			return components.TryGet(index);
		}

		public DocumentPath Path => ProjectId.Path;

		/// <summary>The project's item container, which items of the project are opened in.</summary>
		public IDocumentContainer ParentItem => Items;

		public string CodeDatabasePath => System.IO.Path.Combine(StateDirectory, "CodeDB");

		public IProjectOwner Settings => Items?.Preferences;

		public IModelSourceLookup Session => subscription;

		internal ProjectTreeNode ProjectView
		{
			get { return projectView; }
			set { projectView = value; }
		}

		public bool IsStartup => workspace.startupProject == this;

		public bool IsOnlyProject => workspace.projects.Count == 1;

		internal readonly CompactArray<IProjectItem> components = new CompactArray<IProjectItem>(16, 4, 3);

		public ProjectContext(ProjectWorkspace workspace, PersistentProjectID projectId, string subdirectoryName, OutputTarget probedOptions)
		{
			ProjectId = projectId;
			SubdirectoryName = subdirectoryName;
			this.probedOptions = probedOptions;
			StateDirectory = System.IO.Path.Combine(workspace.location.StateDirectory, subdirectoryName);
			this.workspace = workspace;
			subscription = workspace.projectModelHub.CreateSubscription();
		}

		/// <summary>
		/// A context accepts only one project. Its selection events are subscribed here and
		/// unsubscribed in Dispose.
		/// </summary>
		internal void AttachProject(IDocumentContainer project)
		{
			if (Items != null)
				throw new Exception("This project context already has a project");
			Items = project;
			if (Items is IProjectSelector selector)
				selector.SelectionChanged += OnSelectionChanged;
		}

		void OnSelectionChanged(object sender, EventArgs e)
		{
			workspace.SetDefaultProjectsConfiguration();
		}

		public void Dispose()
		{
			// Unsubscribes before disposing the components and finally the project itself.
			subscription?.Dispose();
			if (Items is IProjectSelector selector)
				selector.SelectionChanged -= OnSelectionChanged;
			DisposeHelper.DisposeAll<IProjectItem>(components);
			Items?.Dispose();
		}

		public void Insert(StringList path, StringList secondaryPath = default)
		{
			var tree = workspace.ViewManager;
			// Both paths are prefixed with the project's label, so the tree selection starts at
			// this project's node; the secondary path is used only when it has items.
			var primary = ProjectFiles.Concat(path);
			var secondary = secondaryPath.HasItems ? ProjectFiles.Concat(secondaryPath) : default(StringList);
			tree.SelectPath(primary, secondary);
		}

		public void Attach(IServices services)
		{
			workspace.mainWorkspace.WorkspaceCommands.CollectRegexSheets(services);
		}

		/// <summary>
		/// Any exception from the project becomes int.MinValue, so it can never be the best match.
		/// </summary>
		public int GetScore(DocumentPath path)
		{
			try
			{
				return Items.GetDocumentIndex(path);
			}
			catch
			{
				return int.MinValue;
			}
		}

		public string[] GetRequiredFeatures()
		{
			return Array.Empty<string>();
		}

		public ProjectBuildContext CreateProjectDocument(DocumentPath path)
		{
			return new ProjectBuildContext(workspace.mainWorkspace, workspace.projectsNode, workspace.ViewManager.selectionHolder, this, subscription, path, probedOptions);
		}

		public void Undo()
		{
			workspace.CloseProject(ProjectId);
		}

		public string GetRelativePath()
		{
			// Relative to the workspace root. The snapshot stores this path, and startup matching
			// compares it.
			return NameSanitizer.GetRelativePath(workspace.location.RootPath, Items.Location.FullPath, NameSanitizer.PathRelation.Relative, PathSemanticsFlags.DefaultForPathArguments);
		}

		public WorkspaceSnapshot.StartupProjectSummary GetStartupSummary()
		{
			return new WorkspaceSnapshot.StartupProjectSummary {RelativePath = GetRelativePath()};
		}

		/// <summary>
		/// Makes this the startup project. Flag changes are raised on both the previous and the new
		/// tree node so both update their marker, then listeners are told.
		/// </summary>
		public void Redo()
		{
			var previous = workspace.startupProject;
			workspace.startupProject = this;
			previous?.ProjectView?.RaiseStateFlagsChanged();
			ProjectView?.RaiseStateFlagsChanged();
			workspace.StateChanged?.Invoke(workspace, new SelectionEventArgs.EmptySelectionEventArgs());
		}

		public void Cut()
		{
			workspace.StateChanged?.Invoke(workspace, new SelectionEventArgs.EmptySelectionEventArgs());
		}

		public void Paste()
		{
			workspace.mainWorkspace.navigator.ResetCaches();
		}

		public void ExecuteRoutine(WorkspaceCommands2 commands)
		{
			if (Items is IProjectSelector selector)
				workspace.Configurations.BuildProjects(commands, selector, null, null);
		}

		public void StartDebugger(DebugStartKind kind)
		{
			// The session argument is null when the project is not an IProjectSession.
			workspace.HandleBuildCompletion(kind, Items as IProjectSession);
		}
	}

	/// <summary>
	/// File and folder names used under a workspace's state directory.
	/// </summary>
	static class WorkspaceFileNames
	{
		public const string ThisDirectoryName = "_thisdir_";
		public const string LayoutFileName = "layout.xml";
		public const string DebugLayoutFileName = "layout-debug.xml";
		public const string WorkspaceStateFileName = "WorkspaceState.xml";
	}
}
