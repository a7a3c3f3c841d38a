/*
 * Builds and holds the IDE's session. The constructor derives a per-user data folder and an
 * install-relative folder, creates the stores for settings, preferences, serial ports and recent
 * workspaces, and wires the command host, document manager, workspace, debugger, language system
 * and search into one object tree under a systematic node. Workspace, debugger and build events
 * feed UpdateCommandConditions, which sets flags on the command registry. The constructor reads no
 * settings files: LoadSettings or EnsureLoaded does that, and SaveSettings writes them back, which
 * Dispose also calls before tearing down. The nested LayoutManager layers key bindings from a base
 * file, a chosen layout and the user's own file into the registry's command tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Dravidor.Core.Settings;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework;
using Dravidor.IDE.Framework.DocumentSystem;
using Dravidor.ObjectSystem;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Commands;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// Contains the workspace instance and session settings
/// </summary>
public class MainWorkspace : IWorkspace, ProjectOwner, IFocusAware, IDisposable, ISystematicChild
{
    #region Local Data
    /// <summary>
    /// Path of the saved menu and toolbar state, under the install-relative workspace folder;
    /// LoadSettings reads it and SaveWorkspaceState writes it through a LayoutWriter.
    /// </summary>
    private string menusFile;
    /// <summary>
    /// Path of the per-user file behind LayoutSelectionFile, which keeps the chosen keyboard layout
    /// name.
    /// </summary>
    private string themeFile;
    private readonly CommandHost commandHost;
    private readonly ObjectNode systematicNode;
    private readonly LayoutManager layouts;
    public readonly ISourceContextFactory globalEditTracker;
    public readonly GlobalEditCommandSet globalEditCommands;
    public readonly DocumentManager documents;
    private readonly DocumentLanguageService languageSystem;
    private readonly StatusBarModel statusBar;
    private readonly SelectionManager selectionManager;
    public readonly ViewDescriptor appSettings;
    private readonly string appDataFolder;
    public readonly string workspaceFolder;
    public readonly UpdateManager commandRouter;
    private readonly FileSystemDocumentProvider projects;
    private readonly ServiceLocator build;
    private readonly IApplicationServices services;
    public readonly ISelectionSlot<IActivatable> activeDocument;
    private readonly ISelectionSlot<IFocusAware> activeWorkspace;
    public readonly ToolbarMenu workspaceSettings;
    public readonly ProjectWorkspace workspace;
    public readonly DebugSessionManager debugger;
    public readonly SymbolIndexService navigator;
    public readonly DynamicFileListManager recentWorkspaces;
    private readonly SettingsStore settingsFile;
    private readonly PreferencesStore preferencesFile;
    public readonly EndpointRegistry terminalStore;
    public readonly CommonIDESettings commonSettings;
    public readonly CommandLineOptions commandLine;
    public readonly MessageBus messageBus;
    private readonly BaseDirectories baseDirectories;
    private object context;
    /// <summary>
    /// Set at the start of LoadSettings, so EnsureLoaded loads at most once even if a file fails to
    /// load.
    /// </summary>
    private bool settingsLoaded;
    public readonly DocumentSearchProvider searchManager;
    private readonly CrashReporter crashReporter;
    private readonly ContextMenuModel contextMenu;

    /// <summary>
    /// Handed to the language system in the constructor.
    /// </summary>
    public readonly NodeStore undoManager = new NodeStore();
    /// <summary>The places visited in the documents, for back and forward navigation.</summary>
    public readonly IDocumentHistory History = new DocumentHistory();
    private readonly TypedServiceContainer repositories = new TypedServiceContainer();
    /// <summary>
    /// Its location is moved by OnWorkspaceStateChanged whenever the workspace name changes, and it
    /// is disposed last in Dispose.
    /// </summary>
    public readonly TemporaryDirectory tempFiles = new TemporaryDirectory();
    /// <summary>
    /// Every session it creates wraps the same LocalHost.
    /// </summary>
    private readonly IBuildOptions container = new RemoteHostProvider();
    #endregion

    #region Properties
    public IDocumentService Documents { get; private set; }

    public ILayoutSelector Layouts => layouts;

    public DocumentLanguageService LanguageSystem => languageSystem;

    public StatusBarModel StatusBar => statusBar;

    public DocumentHost SystematicNode => systematicNode;

    SystematicScope IFocusAware.SystematicNode => systematicNode;

    public string AppName => appSettings.Id;

    public string AppDataFolder => appDataFolder;

    public FileSystemDocumentProvider Projects => projects;

    public ServiceLocator Build => build;

    public IApplicationServices Services => services;

    /// <summary>
    /// Asks the services for the dispatcher on each read; Dispatcher simply forwards here.
    /// </summary>
    public UiDispatcher ProductVersion => Services.GetDispatcher();

    public TypedServiceContainer Repositories => repositories;

    IDocumentHost2 ProjectOwner.DocumentHost => documents;

    public ProjectBuilder WorkspaceCommands => workspace.Configurations;

    public PreferenceProvider SettingsFile => settingsFile;

    public IPreferencesEngine PreferencesFile => preferencesFile;

    CommandCollection ProjectOwner.Commands => workspace.Commands;

    public DebugSessionManager Debugger => debugger;

    /// <summary>The UI dispatcher (the host's scheduler).</summary>
    public UiDispatcher Dispatcher => ProductVersion;

    /// <summary>The application host, which reports errors and shows the dialogs of the tool windows.</summary>
    public AppHost Reporter => services.Host;

    public SymbolIndexService SymbolIndex => navigator;

    /// <summary>The serial ports: their stored settings and the connections open on them.</summary>
    public EndpointRegistry SerialPorts => terminalStore;

    /// <summary>The folder of the user's settings files.</summary>
    public string SettingsDirectory => AppDataFolder;

    public ProjectWorkspace Workspace => workspace;

    /// <summary>
    /// The user's own themes, and the themes that come with the IDE.
    /// </summary>
    public string PersonalThemesPath => Path.Combine(AppDataFolder, "Themes");
    public string SharedThemesPath => Path.Combine(workspaceFolder, "Themes");

    public object Context
    {
        get => context;
        set => context = value;
    }

    public IBuildOptions Container => container;

    public ContextMenuModel ContextMenu => contextMenu;

    DebuggerSession ProjectOwner.DebugSession => debugger;

    /// <summary>
    /// Reading gives the default SavedThemeSettings when the file is absent. Writing always stamps the
    /// current keyboard layout name before saving.
    /// </summary>
    public SavedThemeSettings LayoutSelectionFile
    {
        get
        {
            // A missing file gives the type's default value instead of an exception, so the first
            // run works before anything was saved.
            if (!File.Exists(themeFile))
                return default(SavedThemeSettings);
            return SavedThemeSettings.Load(themeFile);
        }
        set
        {
            // The layout name is taken from the layout manager, not from the incoming value, so
            // callers must set the selected layout before writing this property.
            value.KeyboardLayout = layouts.SelectedLayout?.DisplayName;
            value.Save(themeFile);
        }
    }
    #endregion

    #region Events
    public event EventHandler Refreshed;

    public event TypedEventHandler<IWorkspace, NotificationArgsBase> ProjectChanged;
    #endregion

    #region Construction
    public MainWorkspace(BaseDirectories baseDirectories, ViewDescriptor appSettings, IHostShell shell, IApplicationServices services, string commandLineText, CommandHost commandHost = null)
    {
        // Services are stored and registered first because later steps (the update manager,
        // dispatcher lookups, version strings) read them.
        this.services = services;
        messageBus = new MessageBus();
        Repositories.Register<IApplicationServices>(services);
        PathMode platform = FeatureFlags2.CurrentPlatform;
        this.baseDirectories = baseDirectories;
        // Skip(1) drops the executable path, which is element zero of GetCommandLineArgs.
        commandLine = new CommandLineOptions(Environment.GetCommandLineArgs().Skip(1).ToArray(), platform == PathMode.Windows);
        this.commandHost = commandHost ?? new CommandHost(shell);
        this.appSettings = appSettings;

        // On Windows the folder sits under local application data with the app path as given;
        // elsewhere it is a hidden folder in the home directory, for example an app path of "Tool"
        // gives "~/.tool".
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appSettings.Path);
        else
            appDataFolder =
                Path.Combine($"{Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)}", "." + appSettings.Path.ToLower());

        // Both this folder and AppDataFolder must be set before the LayoutManager is built,
        // because its constructor reads them to form its file paths.
        workspaceFolder = Path.Combine(baseDirectories.InstallDirectory, appSettings.Layout);
        recentWorkspaces = new DynamicFileListManager(Path.Combine(AppDataFolder, "RecentWorkspaces.xml"));
        commandRouter = new UpdateManager(AppDataFolder, commandLineText, appSettings, services, messageBus);
        layouts = new LayoutManager(this);
        menusFile = Path.Combine(workspaceFolder, "Menus.tree");
        themeFile = Path.Combine(AppDataFolder, "Theme.config");
        settingsFile = new SettingsStore(Path.Combine(AppDataFolder, "Settings.tree"), false, new SettingsChunkSerializationContext(AppDataFolder));
        preferencesFile = new PreferencesStore(Path.Combine(AppDataFolder, "Preferences.tree"), false);
        terminalStore = new EndpointRegistry(Path.Combine(AppDataFolder, "LowLevelTerminals.xml"));
        // The common settings object is taken from the settings store at construction; later code,
        // such as the symbol index's search options, uses this same instance.
        commonSettings = ((PreferenceHolder<CommonIDESettings>)SettingsFile.GetPreferences<CommonIDESettings>()).Value;

        // The selection manager comes first because the root node below is created on its global
        // node, and the slots further down are created from it.
        selectionManager = new SelectionManager(this.commandHost.registry);
        systematicNode = new ObjectNode(this.commandHost, null, null, selectionManager.GlobalNode);
        systematicNode.Attach(this);

        // The edit tracker is made before the document factories because the text view factory and
        // the workspace both receive it.
        globalEditTracker = new ISourceContextFactory(SystematicNode.AddChild("GlobalEditTracker", null));
        globalEditCommands = new GlobalEditCommandSet(globalEditTracker);

        activeDocument = selectionManager.CreateSlot<IActivatable>("ActiveDocument");
        activeWorkspace = selectionManager.CreateSlot<IFocusAware>("_ActiveWorkspace");

        build = new ServiceLocator(baseDirectories.ComponentSources, Path.Combine(baseDirectories.InstallDirectory, workspaceFolder, "ComponentRegistry.xml"), CreateProjectHost);

        projects = new FileSystemDocumentProvider(SystematicNode.AddChild("Factories", null));
        // A null loader id registers the plain file system loader; terminal command documents get
        // their own id.
        Projects.Loaders.RegisterLoader(null, new FileSystemService());
        Projects.Loaders.RegisterLoader(TerminalCommandDocuments.LoaderID, new TerminalCommandDocuments());
        Projects.Documents.AddFactory(new TextDocumentView.TextViewFactory(Projects.Parser, globalEditTracker));

        // The document manager is given GetDocumentProvider so it can ask the workspace which
        // project owns a path.
        documents = new DocumentManager(systematicNode.AddChild("DocumentManager", null), Projects.Documents, Projects.Loaders, GetDocumentProvider);

        workspaceSettings = new ToolbarMenu(selectionManager);
        contextMenu = new ContextMenuModel(documents, ErrorReporter.CreateLogger<PriorityLevel>(this, PriorityLevel.Medium));

        workspace = new ProjectWorkspace(ErrorReporter.CreateChild(systematicNode, "Workspace"), this, recentWorkspaces, documents, globalEditTracker);

        debugger = new DebugSessionManager(systematicNode.AddChild("Debugger", null), this);

        languageSystem = new DocumentLanguageService(systematicNode.AddChild("LanguageSystem", null), documents, workspace, this, undoManager);

        navigator = new SymbolIndexService(systematicNode.AddChild("Navigator", null), workspace, globalEditTracker, ProductVersion, Projects, commonSettings.Search, LanguageSystem);

        // For example an Id of "IDE" and version 2.5 gives "IDE 2.5 is up and running".
        statusBar = new StatusBarModel(this) { PrimaryStatus = string.Format("{0} {1}.{2} is up and running", appSettings.Id, services.GetVersion().Major, services.GetVersion().Minor) };

        searchManager = new DocumentSearchProvider(systematicNode.AddChild("SearchManager", null), this);

        // Handlers are attached only after every member they touch exists, so no event can reach a
        // half-built object.
        workspace.Cleared += OnWorkspaceCleared;
        workspace.StateChanged += OnWorkspaceStateChanged;
        workspace.ViewManager.DocumentRenamed += OnDocumentRenamed;

        // Creating the reporter hooks the app domain's unhandled exception event at once.
        crashReporter = new CrashReporter(Path.Combine(AppDataFolder, "CrashReports"), appSettings.Id + " " + services.GetVersion().ToString());
        debugger.StateChanged += OnDebuggerStateChanged;
        debugger.ExecutionStateChanged += OnExecutionStateChanged;
        // Workspace StateChanged has two handlers: OnWorkspaceStateChanged above, then this one,
        // which refreshes the command flags.
        workspace.StateChanged += OnProjectStateChanged;
        workspace.Configurations.BuildStatusChanged += OnBuildStatusChanged;
    }
    #endregion

    #region Command Conditions
    private void UpdateDebugConditions()
    {
        // The session state itself is always set as a flag, and a visibility flag follows it.
        DebugSessionState state = debugger.SessionState;
        commandHost.registry.enumFlags.SetFlag(state);
        CommandVisibilityFlags visibility = CommandVisibilityFlags.None;
        if (state != DebugSessionState.None)
        {
            // Null when there are no frames, which GetValueOrDefault turns into false, leaving
            // visibility at None.
            bool? hasValues = debugger.Frames?.OfType<ExpressionValueItem>().Select(x => x.GetValue()).Any(x => x != null);
            if (hasValues.GetValueOrDefault())
            {
                // For example a paused session whose frames hold one non-null value gets
                // WhileStopped; a running one gets WhileRunning; with no values it stays None.
                if (state == DebugSessionState.Running)
                    visibility = CommandVisibilityFlags.WhileRunning;
                else if (state == DebugSessionState.Paused || state == DebugSessionState.Halted)
                    visibility = CommandVisibilityFlags.WhileStopped;
            }
        }
        // Setting None as well clears a visibility left over from an earlier state.
        commandHost.registry.enumFlags.SetFlag(visibility);
    }

    private void UpdateCommandConditions()
    {
        // Picked in priority order: an active debugger wins over a running build, which wins over
        // merely having projects.
        CommandConditionMask mask;
        if (debugger.IsActive)
            mask = CommandConditionMask.Debugging;
        else if (workspace.Configurations.ActiveBuild?.IsRunning ?? false)
            mask = CommandConditionMask.Building;
        else if (workspace.HasProjects)
            mask = CommandConditionMask.HasProjects;
        else
            mask = CommandConditionMask.None;
        commandHost.registry.enumFlags.SetFlag(mask);
        // Debug flags are refreshed after the mask so both reflect the same moment.
        UpdateDebugConditions();
    }
    #endregion

    private IDocumentProvider GetDocumentProvider(DocumentPath path)
    {
        // Only the project is returned; the index from the lookup is discarded.
        return workspace.GetProjectForDocument(path, out int index);
    }

    #region Shutdown
    public void Dispose()
    {
        // Settings are saved before anything is disposed, and listeners hear ProjectChanged while
        // the workspace still exists.
        SaveSettings();
        ProjectChanged?.Invoke(this, new NotificationArgsBase.DefaultNotificationArgs());
        workspace.Dispose();
        WorkspaceCommands.Dispose();
        LanguageSystem.Dispose();
        Projects.Dispose();
        tempFiles.Dispose();
    }
    #endregion

    #region External Assembly Loading
    public void RegisterAssemblyTypes(Assembly asm)
    {
        // The outer try covers GetTypes itself, which can throw for an assembly whose types cannot
        // all be loaded; the inner try lets one bad type fail without stopping the rest.
        try
        {
            foreach (var type in asm.GetTypes())
            {
                try
                {
                    // Command targets are registered with the command registry by type.
                    if (typeof(Dravidor.ObjectSystem.ISystematicCommandTarget).IsAssignableFrom(type))
                        commandHost.registry.Register(type);

                    // Theme and icon enum registrations use Documents, which stays null until
                    // SetSettingsSink is called; before then these types are skipped without any
                    // error.
                    if (type.IsClass)
                        if (type.GetCustomAttribute<ViewerThemeAttribute>() is ViewerThemeAttribute vta)
                            Documents?.RegisterNamed(type, vta.Path);
                    // Classes with a display name become known settings types under that name.
                    if (type.IsClass)
                        if (type.GetCustomAttribute<DisplayNameAttribute>() is DisplayNameAttribute dna)
                            settingsFile.RegisterType(dna.Name, type);

                    if (type.IsEnum && type.GetCustomAttribute<IconEnumAttribute>() != null)
                        Documents?.Register(type);
                }
                catch (Exception ex)
                {
                    ErrorReporter.ReportException(this, ex, $"failed to register {type.Name}");
                }
            }
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(this, ex, $"failed to process types from {asm.FullName}");
        }
    }

    public void RegisterAllAssemblies()
    {
        // First the assemblies already in the app domain, then the ones the component locator
        // lists, loaded from their paths; drivers are refreshed only after all types are in.
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            RegisterAssemblyTypes(asm);
        foreach (var asm in Build.GetLoadedAssemblies().Select(Assembly.LoadFrom))
            RegisterAssemblyTypes(asm);
        LanguageSystem.RefreshAllDrivers();
    }
    #endregion

    #region Settings
    public void SaveWorkspaceState(LayoutWriter writer)
    {
        // The menu and toolbar state is always written; the key binding base files are exported
        // only when AddMissingNodes reports that it added nodes.
        SettingsTree state = workspaceSettings.CaptureState();
        using (var stream = writer.OpenStream(menusFile))
            state.Save(stream, SaveMode.Default, null);
        if (commandHost.registry.AddMissingNodes())
            layouts.ExportLayouts(writer);
    }

    public SettingsTree CreateSettingsTree()
    {
        // Missing command nodes are added first so the returned tree holds every registered
        // command.
        commandHost.registry.AddMissingNodes();
        return commandHost.registry.CommandTree.ToFolder();
    }

    public void LoadSettings(ILoadLogger logger)
    {
        // The logger is optional; -1 is passed with the stage text.
        if (logger != null)
            logger.LogLoadingStage("Loading settings", -1);
        // Set before any loading, so a failed load is not retried by EnsureLoaded.
        settingsLoaded = true;

        // Layout files are read before merging, since the merge uses the base layout and the
        // selected layout they yield.
        layouts.LoadLayouts();
        layouts.MergeLayoutSettings();

        // Each file has its own try, so a broken settings file still lets preferences and menus
        // load; errors are reported, not thrown.
        try
        {
            settingsFile.Load();
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(this, ex, $"failed to load {settingsFile.FilePath}");
        }

        try
        {
            preferencesFile.Load();
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(this, ex, $"failed to load {preferencesFile.FilePath}");
        }

        if (File.Exists(menusFile))
        {
            try
            {
                var tree = SettingsTree.Load(menusFile, true);
                // Walks every node of the loaded tree before it is applied, inside the same try as
                // the load.
                tree.GetRoot().AllChildrenRecursively.Count();
                workspaceSettings.LoadState(tree);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(this, ex, $"failed to load {menusFile}");
            }
        }
    }

    /// <summary>Loads the settings unless they were loaded already.</summary>
    public void EnsureLoaded()
    {
        if (!settingsLoaded)
            LoadSettings(null);
    }

    /// <summary>Merges the key bindings again from the layout files and the user's own bindings.</summary>
    public void ReloadBindings() => layouts.MergeLayoutSettings();

    public void RaiseRefreshed()
    {
        Refreshed?.Invoke(this, EventArgs.Empty);
    }

    public void SetSettingsSink(IDocumentService service)
    {
        Documents = service;
    }

    public void SaveSettings()
    {
        try
        {
            settingsFile.Save();
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(this, ex, $"failed to save updated {settingsFile.FilePath}");
        }

        try
        {
            preferencesFile.Save();
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(this, ex, $"failed to save updated {preferencesFile.FilePath}");
        }
    }

    public IObservableSettingsChunk[] LoadChunkSettings()
    {
        // Only chunks tagged with one of these two attributes, compared by full type name, hold
        // settings.
        string displayNameAttributeName = typeof(DisplayNameAttribute).FullName;
        string fallbackDisplayAttributeName = typeof(FallbackSettingsDisplayAttribute).FullName;

        // A null list from the locator, or a null chunk list, is treated as empty.
        foreach (var ci in Build.GetChunksContainingSettings() ?? Array.Empty<ComponentRegistrySnapshot.ChunkContainingAssembly>())
        {
            Assembly asm = null;
            foreach (var t in ci.Chunks ?? Array.Empty<ComponentRegistrySnapshot.VisibleChunk>())
            {
                if (t.AttributeName != displayNameAttributeName && t.AttributeName != fallbackDisplayAttributeName)
                    continue;
                // Types the store already knows are skipped, so repeated calls do not reload them.
                if (settingsFile.KnowsType(t.ClassName))
                    continue;
                // The assembly is loaded lazily, once per entry, and only if at least one of its
                // chunks is still unknown.
                if (asm == null)
                    asm = Assembly.LoadFrom(Path.Combine(Build.BaseDllDirectory, ci.AssemblyFile));

                var tt = asm.GetType(t.ClassName);
                // Registered with a null name; a class name the assembly does not resolve is
                // skipped.
                if (tt != null)
                    settingsFile.RegisterType(null, tt);
            }
        }
        // Returns every chunk the store knows, including those registered earlier by
        // RegisterAssemblyTypes.
        return settingsFile.GetKnownChunks();
    }

    /// <summary>
    /// Combines debugger settings from the settings store with debugger preferences from the
    /// preferences store.
    /// </summary>
    public DebugExpressionContext CreateExpressionSettings() => new DebugExpressionContext(debugger, SettingsFile.GetPreferences<DebuggerExpressionSettings>(), ((PreferenceProvider)PreferencesFile).GetPreferences<DebuggerExpressionPreferences>());
    #endregion

    #region Documents
    public DocumentPath ResolvePath(string fn, DocumentPath origPath)
    {
        // A null name becomes "Unnamed" before uniqueness is checked.
        if (fn == null)
            fn = "Unnamed";
        // Names are checked against the full paths of all open documents, a null path counting as
        // an empty string.
        var names = new HashSet<string>(documents.AllDocuments.Select(d => d.FullPath.FullPath ?? ""));
        // Splits at the last dot into name and extension.
        var split = Pluralizer.SplitAtLast(fn, '.', fn, null);
        var unique = fn;
        // The name is returned unchanged if it is free; otherwise a counter goes between name and
        // extension, for example "main.c" taken gives "main1.c", then "main2.c". When the
        // extension part is empty the TrimEnd drops the dangling dot.
        for (int i = 1; names.Contains(unique);)
            unique = $"{split.Key}{i++}.{split.Value}".TrimEnd('.');
        // The new path keeps the original path's target id.
        return new DocumentPath(unique, origPath.TargetID);
    }

    /// <summary>
    /// Where the project browser's commands put a new file of that name: beside the anchor
    /// document, else beside the workspace file; an invalid path when there is neither.
    /// </summary>
    public DocumentPath GetBaseDirectoryForProjectBrowserCommands(string fileName, DocumentPath anchor)
    {
        DocumentPath directory = anchor.IsValid ? anchor.Parent() : (workspace.WorkspacePath != null ? new DocumentPath(workspace.WorkspacePath).Parent() : default(DocumentPath));
        return directory.IsValid ? directory.CombineWithComponent(fileName) : default(DocumentPath);
    }

    public void LoadProject(Executable executable)
    {
        // Nothing happens while Documents is null.
        Documents?.ApplyProject(executable);
    }

    public void ExecuteCommand(WorkspaceImportSnapshot request)
    {
        workspace.CreateWorkspaceFile(request);
    }

    IndexSettings IWorkspace.FindDocument(string languageId)
    {
        return LanguageSystem.GetSourceByLanguageId(languageId);
    }

    IFileOpener IWorkspace.OpenFileSystem(string name)
    {
        // The new build source is named "Configuration" with the given name.
        return workspace.Configurations.AddBuildSource(new BuildSourceName("Configuration", name));
    }

    public ExpansionState RunDeferredAction(Action a)
    {
        // While debugging, the user is asked before the action runs; any answer but true,
        // including a null Documents, cancels with OperationCanceledException.
        if (debugger.IsActive)
        {
            if (Documents?.IsOpen("Do you want to stop the debugging session?") != true)
                throw new OperationCanceledException();
            // The debugger gets the action to run once the session stops, and Expanded tells the
            // caller it was deferred.
            debugger.StopSession(a);
            return ExpansionState.Expanded;
        }

        // Without a debug session the action runs at once and Collapsed is returned.
        a();
        return ExpansionState.Collapsed;
    }

    public void SetFallbackOutput(ICommandTarget target)
    {
        // The fallback output goes to a global virtual document; if Documents, the document or its
        // content is null, or the content is not an output host, the call does nothing.
        ProjectDocument doc = Documents?.CreateVirtualDocument(new VirtualDocumentRequest.Global("internal:CommonGUI", "FallbackLocation"));
        IDocument content = doc?.VirtualDocument;
        (content as IFallbackOutputHost)?.SetOutput(target);
    }

    public string GetDocumentText(DocumentPath path, int timeout = -1)
    {
        // An open document is read from its text editor, so the result is what the editor holds
        // now.
        ITextAdapter editor = ((DocumentInfo2)documents.PeekDocumentIfOpen(path))?.GetTextEditor();
        if (editor != null)
            return editor.GetText(DravidorDevTools.Editor.Coordinates.SourceRange.EntireDocument);
        // Otherwise the file is read through the projects provider, waiting up to timeout; the
        // default -1 is passed on unchanged.
        return Projects.ReadDocument(path, timeout).Contents;
    }
    #endregion

    #region Event Handlers
    private ProjectHost CreateProjectHost()
    {
        // Passed to the service locator in the constructor, which calls it to make project hosts.
        return new ProjectHost(this, SystematicNode);
    }

    private void OnWorkspaceCleared(object sender, EventArgs e)
    {
        // Clearing the workspace closes documents, drops the active document and edit command
        // state, and closes every open serial terminal session.
        documents.CloseAllDocumentObjects(false);
        documents.ResetChangeMonitors();
        activeDocument.Set(null, null);
        globalEditCommands.Reset();
        terminalStore.Sessions.CloseAll();
    }

    private void OnWorkspaceStateChanged(ProjectWorkspace sender, SelectionEventArgs e)
    {
        // The process id keeps the temp folders of two running instances apart.
        int processId = System.Diagnostics.Process.GetCurrentProcess().Id;
        if (e is SelectionEventArgs.NameChangedEventArgs changed)
        {
            // Any name change clears the current build.
            WorkspaceCommands.ClearBuild();
            if (changed.NewName != null)
            {
                // With a workspace, stale "tmp." folders under it are cleaned, then this process
                // uses "tmp.<pid>" there; without one it uses "<app path>.<pid>" in the system
                // temp folder.
                TemporaryDirectory.CleanupStale(changed.NewName, "tmp.");
                tempFiles.SetLocation(Path.Combine(changed.NewName, $"tmp.{processId}"));
            }
            else
            {
                tempFiles.SetLocation(Path.Combine(Path.GetTempPath(), $"{appSettings.Path}.{processId}"));
            }
            // The active workspace slot holds the workspace only when the event's old name is
            // non-null, otherwise it is cleared.
            activeWorkspace.Set(changed.OldName != null ? (IFocusAware)workspace : null, null);
        }
    }

    private void OnDocumentRenamed(object sender, DocumentRenamedEventArgs e)
    {
        documents.OnDocumentRenamed(e);
    }

    private void OnDebuggerStateChanged(object sender, DebugLifecycleEventArgs e)
    {
        UpdateCommandConditions();
    }

    private void OnExecutionStateChanged(object sender, DisassemblyStateArgs e)
    {
        // Execution changes only affect the debug flags, so the command mask is left as it is.
        UpdateDebugConditions();
    }

    private void OnProjectStateChanged(ProjectWorkspace sender, SelectionEventArgs e)
    {
        UpdateCommandConditions();
    }

    private void OnBuildStatusChanged(BuildOperation sender, EventArgs e)
    {
        UpdateCommandConditions();
    }
    #endregion

    #region Remote Hosts
    private class RemoteHostProvider : IBuildOptions
    {
        /// <summary>
        /// One local host shared by every session this provider creates.
        /// </summary>
        private LocalHost host = new LocalHost();

        public IRemoteHostSession CreateSession(RemoteHostSettings settings)
        {
            return new RemoteHostHandle(host);
        }

        private class RemoteHostHandle : IRemoteHostSession, IDisposable
        {
            private LocalHost host;

            public RemoteHostHandle(LocalHost host)
            {
                this.host = host;
            }

            public IRemoteHost Host => host;

            public void Dispose()
            {
            }
        }
    }
    #endregion

    #region Crash Reports
    private class CrashReporter
    {
        private string directory;
        private readonly string version;

        public CrashReporter(string directory, string version)
        {
            this.directory = directory;
            this.version = version;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // Only terminating exceptions are written; a non-Exception object is ignored.
                if (e.ExceptionObject is Exception ex && e.IsTerminating)
                {
                    Directory.CreateDirectory(directory);
                    // The file name carries the local time to the second, for example
                    // "Crash-2020-01-31-13-05-09.txt".
                    string fn = Path.Combine(directory, "Crash-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".txt");
                    string report = StatusReport.Format(ex, version);
                    File.WriteAllText(fn, report);
                }
            }
            catch
            {
            }
        }
    }
    #endregion

    #region Layouts
    /// <summary>
    /// Keeps the loaded keyboard layouts, the selected one and the base layout, and builds the
    /// registry's command tree from them.
    /// </summary>
    private class LayoutManager : NotifyPropertyChangedImpl, ILayoutSelector, System.ComponentModel.INotifyPropertyChanged
    {
        const string BaseLayoutFileName = "base.tree";

        private LayoutEntry selectedLayout;
        private MainWorkspace owner;
        private string layoutDirectory;
        private string pcBaseFile;
        private string macBaseFile;
        private string userKeyBindingsFile;
        private SettingsTree baseLayout;

        public INamed SelectedLayout
        {
            get => selectedLayout;
            set
            {
                // Only a LayoutEntry is stored; any other value, including null, still re-merges
                // and raises the change.
                if (value is LayoutEntry d)
                {
                    try
                    {
                        // Choosing the current layout again returns early, skipping the save, the
                        // merge and the change notice.
                        if (d == selectedLayout)
                            return;
                        // Assigned before the save because the LayoutSelectionFile setter stamps
                        // the name from SelectedLayout.
                        selectedLayout = d;
                        var prefs = owner.LayoutSelectionFile;
                        prefs.KeyboardLayout = d.DisplayName;
                        owner.LayoutSelectionFile = prefs;
                    }
                    catch
                    {
                    }
                }
                MergeLayoutSettings();
                OnPropertyChanged(nameof(SelectedLayout));
            }
        }

        public INamed[] OrderedLayouts { get; private set; }

        readonly Dictionary<string, LayoutEntry> layouts = new Dictionary<string, LayoutEntry>();

        public LayoutManager(MainWorkspace owner)
        {
            this.owner = owner;
            // Layouts are read from the "mac" or "pc" folder by platform, but both base file paths
            // are kept because ExportLayouts writes both.
            layoutDirectory = Path.Combine(owner.workspaceFolder, "KeyBindings", FeatureFlags2.CurrentPlatform == PathMode.Mac ? "mac" : "pc");
            pcBaseFile = Path.Combine(owner.workspaceFolder, "KeyBindings", "pc", BaseLayoutFileName);
            macBaseFile = Path.Combine(owner.workspaceFolder, "KeyBindings", "mac", BaseLayoutFileName);
            userKeyBindingsFile = Path.Combine(owner.AppDataFolder, "KeyBindings.tree");
        }

        public void ApplyLayout(SettingsTree tree)
        {
            if (baseLayout != null)
                tree = tree.MergedWith(baseLayout);
            tree.Save(userKeyBindingsFile, SaveMode.Default, null);
            CommandMap map = owner.commandHost.registry.CommandTree;
            Directory.CreateDirectory(Path.GetDirectoryName(userKeyBindingsFile));
            map.Load(tree);
            owner.commandHost.registry.CommandTree = map;
        }

        internal void LoadLayouts()
        {
            // The dictionary is rebuilt from scratch on every call.
            layouts.Clear();
            if (Directory.Exists(layoutDirectory))
                foreach (var fn in Directory.EnumerateFiles(layoutDirectory, "*.tree"))
                {
                    try
                    {
                        var file = SettingsTree.Load(fn, false);
                        // A file named base.tree, in any letter case, becomes the base layout and
                        // is not listed.
                        if (Path.GetFileName(fn).Equals(BaseLayoutFileName, StringComparison.OrdinalIgnoreCase))
                            baseLayout = file;
                        else
                        {
                            // The display name comes from the ".name" entry, else the file name
                            // without extension; a later file with the same name replaces the
                            // earlier one.
                            var name = (file.GetRoot().TryGetElement(".name") as SettingsTree.SettingEntry)?.GetValue() ?? Path.GetFileNameWithoutExtension(fn);
                            // A missing or non-numeric ".order" leaves the order at 0.
                            int.TryParse((file.GetRoot().TryGetElement(".order") as SettingsTree.SettingEntry)?.GetValue(), out var order);
                            var lay = new LayoutEntry(name, file, order);
                            layouts[name] = lay;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorReporter.ReportException(owner, ex, $"failed to load {fn}");
                    }
                }

            OrderedLayouts = layouts.Values.OrderBy(x => x.Order).Cast<INamed>().ToArray();

            try
            {
                // The saved layout name is tried first, a null name looked up as an empty string;
                // otherwise the layout with the lowest order is chosen, or none if there are no
                // layouts.
                selectedLayout = layouts.GetOrDefault(owner.LayoutSelectionFile.KeyboardLayout ?? "") ??
                    OrderedLayouts.OfType<LayoutEntry>().FirstOrDefault();
            }
            catch
            {
            }
        }

        internal void MergeLayoutSettings()
        {
            // The tree is built in the order base layout, selected layout, user bindings, each
            // loaded after the one before it.
            var treeToSerialize = new CommandMap();
            if (baseLayout != null)
                treeToSerialize.Load(baseLayout);
            var selected = selectedLayout?.LayoutSettings;
            if (selected != null)
                treeToSerialize.Load(selected);
            if (File.Exists(userKeyBindingsFile))
            {
                try
                {
                    treeToSerialize.Load(SettingsTree.Load(userKeyBindingsFile, false));
                }
                catch (Exception ex)
                {
                    // A broken user file is reported and the tree is still installed with the base
                    // and layout bindings.
                    ErrorReporter.ReportException(owner, ex, $"failed to load {userKeyBindingsFile}");
                }
            }
            // Assigning the new tree replaces the registry's command tree as a whole.
            owner.commandHost.registry.CommandTree = treeToSerialize;
        }

        internal void ExportLayouts(LayoutWriter io)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pcBaseFile));
            // Works on a clone so the live command tree is not changed by the removal.
            var combined = owner.commandHost.registry.CommandTree.Clone();
            if (selectedLayout != null)
                combined.Remove(selectedLayout.LayoutSettings);

            using (var stream = io.OpenStream(pcBaseFile))
                combined.ToFolder().Save(stream, SaveMode.Minimal, null);
            // The mac base file gets the same tree with the mac base file's existing contents
            // merged into it.
            using (var stream = io.OpenStream(macBaseFile))
            {
                var tree = combined.ToFolder();
                SettingsTree.Load(macBaseFile, false).MergeInto(tree);
                tree.Save(stream, SaveMode.Minimal, null);
            }
        }

        /// <summary>
        /// One keyboard layout: its display name, its loaded tree and its sort order.
        /// </summary>
        public class LayoutEntry : INamed
        {
            public string DisplayName { get; }
            public SettingsTree LayoutSettings { get; }
            public int Order { get; }
            /// <summary>
            /// The display name is what lists show for this entry.
            /// </summary>
            public override string ToString() => DisplayName;

            public LayoutEntry(string name, SettingsTree settings, int order)
            {
                DisplayName = name;
                LayoutSettings = settings;
                Order = order;
            }
        }
    }
    #endregion
}
