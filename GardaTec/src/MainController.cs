/*
 * Hosts the IDE shell around a MainWorkspace core. The constructor builds the docking host, color
 * and glyph registries, menu and toolbar builders, tool windows, the trace timeline and an
 * optional command server, then subscribes to docking, workspace, build and debugger events.
 * Documents open through OpenDocument2 and OpenDocumentInternal. Virtual documents live in a
 * dictionary keyed by the canonical request string, which the nested layout store and presenters
 * also read and change. Save confirmation collects UnsavedEntry items from files, virtual
 * documents and projects. MarkInitialized must run before ApplyThemeAndFonts, which throws
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Win32;
using Dravidor.Core.Tools;
using Dravidor.DockingFramework;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Status;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using Dravidor.IDE.Framework;
using Dravidor.IDE.GUI.DialogWindows;
using Dravidor.IDE.GUI.Documents;
using Dravidor.IDE.GUI.Documents.Special;
using Dravidor.IDE.GUI.Root;
using Dravidor.IDE.GUI.ToolWindows;
using Dravidor.IDE.GUI.ToolWindows.Building;
using Dravidor.IDE.GUI.ToolWindows.Debugging;
using Dravidor.IDE.GUI.Tools;
using Dravidor.IDE.Interfaces.DocumentSystem;
using Dravidor.ObjectSystem;
using GardaTec.Debugging.ToolWindows;
using GardaTec.Debugging.Tracing.DataSelection;
using GardaTec.Graphs;
using GardaTec.Search;
using GardaTec.Terminal;
using GardaTec.Terminal.LowLevel;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Building;
using DravidorDevTools.Debugging;
using DravidorDevTools.Debugging.Tracing;
using DravidorDevTools.Debugging.Tracing.Annotations;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Parsing.BuildLog;
using DravidorDevTools.Terminal.LowLevel;
using DravidorDevTools.Tokenizer;
using DravidorDevTools.Tools;

/// <summary>
/// Implements the workspace-context and host-service interfaces mostly by handing out core and its
/// members, so many properties are thin pass-throughs to the workspace object.
/// </summary>
public class MainController : NotifyPropertyChangedImpl, IDisposable, IWorkspaceContext, IHostService
{
    private readonly ViewDescriptor host;
    /// <summary>
    /// The workspace core that most operations delegate to; it is created in the constructor only
    /// after the dock controller exists.
    /// </summary>
    public readonly MainWorkspace core;
    private readonly ErrorReporter2 owner;
    public readonly ColorRegistry tokenColorRegistry;
    public readonly ColorRegistry elementColorRegistry;
    /// <summary>
    /// Its SuspendChecks scope wraps save confirmation and the closing of all documents.
    /// </summary>
    public readonly DocumentChangeChecker busyScope;
    public readonly EnumBrushes<AdvancedTextHighlightKind> advancedHighlightKind;
    public readonly DiagnosticsLogger errorReporter;
    public readonly TraceTimelineController traceTimeline;
    private readonly IDockingHost dockController;
    private readonly MenuBuilder menuBuilder;
    public readonly ThemeManager themeManager;
    private readonly ToolBarBuilder toolBarBuilder;
    /// <summary>
    /// Backing field of Title; the setter raises PropertyChanged("Title") for bindings.
    /// </summary>
    private string _Title;
    /// <summary>
    /// Host id captured in the constructor; OnWorkspaceStateChanged rebuilds Title from it whenever
    /// the workspace name changes.
    /// </summary>
    private string baseTitle;
    private readonly Version hostVersion;
    private readonly ImageResolver imageResolver;
    private readonly IdeServices ideServices;
    public readonly CommonDialogWindows dialogWindows;
    private readonly TestingCommands testingCommands;
    public readonly ToolWindowManager toolWindows;
    private readonly string iconsFile;
    private readonly string glyphsFile;
    public readonly CommonIDECommands ideCommands;
    private readonly CommandServer commandServer;
    public readonly OutlineAugmenterHost augmentationManager;
    /// <summary>
    /// Command groups under the core's systematic node: every VirtualDocumentPresenter creates its
    /// child node under virtualDocumentsGroup, and CreateWatchSettings passes debuggerPopupsGroup
    /// to each live watch.
    /// </summary>
    private readonly ICommandGroup virtualDocumentsGroup;
    private readonly ICommandGroup debuggerPopupsGroup;
    /// <summary>
    /// Set by MarkInitialized; ApplyThemeAndFonts throws while it is still false.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Open virtual document presenters keyed by VirtualDocumentRequest.ToCanonicalString(), one
    /// presenter per key. A presenter removes its own entry at the Linking dock stage, and a layout
    /// reset clears the whole map.
    /// </summary>
    private Dictionary<string, VirtualDocumentPresenter> virtualDocuments = new Dictionary<string, VirtualDocumentPresenter>();
    private Window mainWindow;
    /// <summary>
    /// Set only by the main window's Closed event; Start checks it right after closing the owner
    /// window.
    /// </summary>
    private bool mainWindowClosed;
    /// <summary>
    /// Set by Dispose and by a successful Start; once set, ImageResolver returns empty references
    /// and a layout reset skips ApplyLayoutFromSettings.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Factories for global virtual document requests keyed by FactoryID; Dictionary.Add makes a
    /// second registration with the same ID throw ArgumentException.
    /// </summary>
    private Dictionary<string, DocumentFactoryBase> virtualFactories = new Dictionary<string, DocumentFactoryBase>();
    /// <summary>
    /// Keyed by provider ID; a later registration with the same ID replaces the earlier one.
    /// </summary>
    private Dictionary<string, ITutorialHandler> tutorialProviders = new Dictionary<string, ITutorialHandler>();
    /// <summary>
    /// Created lazily on the first GetTerminal call and then shared by every EndpointSelector built
    /// after it.
    /// </summary>
    private TerminalSettingsEditor terminalSettingsEditor;
    private DockLayoutStore layoutStore;

    public ErrorReporter2 Owner
    {
        get { return owner; }
    }

    public IDockingHost DockController
    {
        get { return dockController; }
    }

    /// <summary>
    /// Explicit interface members return core objects whose names differ from the property names
    /// (Settings gives the status bar, Services the message bus, Cache the core itself), so renames
    /// must keep both sides matched.
    /// </summary>
    IStatusBar IWorkspaceContext.Settings
    {
        get { return core.StatusBar; }
    }

    public StatusBarModel StatusBarController
    {
        get { return core.StatusBar; }
    }

    public UpdateManager UpdateController
    {
        get { return core.commandRouter; }
    }

    IMessageBus IWorkspaceContext.Services
    {
        get { return core.messageBus; }
    }

    public MenuBuilder contextMenuController
    {
        get { return menuBuilder; }
    }

    public ToolBarBuilder pageController
    {
        get { return toolBarBuilder; }
    }

    public string Title
    {
        get { return _Title; }
        // Raises PropertyChanged on every set, even when the value is unchanged.
        set
        {
            _Title = value;
            OnPropertyChanged("Title");
        }
    }

    ProjectOwner IWorkspaceContext.Cache
    {
        get { return core; }
    }

    MainWorkspace IHostService.Status
    {
        get { return core; }
    }

    public Version HostVersion
    {
        get { return hostVersion; }
    }

    public IdeServices hostCommandTarget
    {
        get { return ideServices; }
    }

    ITokenColors IWorkspaceContext.Preferences
    {
        get { return tokenColorRegistry; }
    }

    ITraceSession IWorkspaceContext.Tree
    {
        get { return traceTimeline; }
    }

    /// <summary>
    /// Order matters here: host is assigned before ImageResolver because its constructor reads
    /// host.Title, dockController must exist before the theme chunks read DockController.Theme, and
    /// core must exist before any member that uses its SystematicNode, settings or folders.
    /// </summary>
    public MainController(IdeBootstrapper bootstrapper)
    {
        host = bootstrapper.host;
        hostVersion = bootstrapper.dockManager.Version;
        imageResolver = new ImageResolver(this);
        errorReporter = bootstrapper.components;
        owner = bootstrapper.dockManager;
        Owner.Icons.AttachResolver(imageResolver);
        Owner.Scheduler.AttachLogger(errorReporter);
        dockController = DockManagerFactory.Create(Owner, bootstrapper.registry, true);
        core = new MainWorkspace(bootstrapper.baseDirectory, bootstrapper.host, errorReporter, Owner, bootstrapper.ideName, bootstrapper.binder);
        // Both groups are made before any presenter or watch can ask for them, since virtual
        // document presenters and CreateWatchSettings read these fields.
        virtualDocumentsGroup = core.SystematicNode.AddTarget("VirtualDocuments", null);
        debuggerPopupsGroup = core.SystematicNode.AddTarget("DebuggerPopups", null);
        // Every error logged through the diagnostics logger is also surfaced through
        // Owner.Messages.ReportException.
        errorReporter.ErrorLogged += Owner.Messages.ReportException;
        Owner.Themes.ProvideChunk<TabControlTheme>("Docking\\Tab Control", DockController.Theme.TabControl);
        Owner.Themes.ProvideChunk<TabHeaderTheme>("Docking\\Tab Header", DockController.Theme.TabControl.TabHeaderTheme);
        Owner.Themes.ProvideChunk<HeaderPaddings>("Docking\\Padding", DockController.Theme.TabControl.TabHeaderTheme.Padding);
        // Each enum is registered with ColorRegistrationMode.Editable under its own theme path in
        // the element color registry.
        elementColorRegistry = new ColorRegistry(Owner.Themes, "Element Colors", true);
        elementColorRegistry.RegisterEnum<TextLineStatusKind>("Editor\\Side Bars\\Line Status", ColorRegistrationMode.Editable);
        elementColorRegistry.RegisterEnum<DiffLineStatus>("Editor\\Side Bars\\Diff Status", ColorRegistrationMode.Editable);
        elementColorRegistry.RegisterEnum<DiffLineOverlayType>("Editor\\Side Bars\\Diff Scroll Bar Blocks", ColorRegistrationMode.Editable);
        elementColorRegistry.RegisterEnum<DiffTextKind>("GUI Elements/Diff", ColorRegistrationMode.Editable);
        elementColorRegistry.RegisterEnum<ScrollBarTagType>("Editor\\Side Bars\\Scroll Bar", ColorRegistrationMode.Editable);
        elementColorRegistry.RegisterEnum<DebugExpressionColor>("Debugger\\Expressions", ColorRegistrationMode.Editable);
        elementColorRegistry.RegisterEnum<SpecialTerminalColor>("Terminal", ColorRegistrationMode.Editable);
        elementColorRegistry.RegisterEnum<HexElementStatus>("Editor\\Hex", ColorRegistrationMode.Editable);
        // The token color registry is later assigned to core.LanguageSystem.TokenColors and
        // exposed through IWorkspaceContext.Preferences.
        tokenColorRegistry = new ColorRegistry(Owner.Themes, "Token Colors", false);
        tokenColorRegistry.RegisterEnum<GenericTokenizer.TokenType>("Generic", ColorRegistrationMode.Editable);
        tokenColorRegistry.RegisterEnum<StatusTokenType>("Status", ColorRegistrationMode.Editable);
        // Only the advanced highlight setting is kept in a field; the basic and reference settings
        // are created on Owner.Themes and not stored here.
        Owner.Themes.CreateEnumSetting<TextHighlightKind>("Highlight Colors\\Basic", true);
        advancedHighlightKind = Owner.Themes.CreateEnumSetting<AdvancedTextHighlightKind>("Highlight Colors\\Advanced", true);
        Owner.Themes.CreateEnumSetting<CodeReferenceHighlightKind>("Highlight Colors\\References", true);
        Owner.Glyphs.RegisterGlyphs(typeof(CommonVectorGlyph), "Common", 0);
        Owner.Glyphs.RegisterGlyphs(typeof(Priority), "Debugger\\State", 0);
        // ShellServices builds the DebuggerCommandHandler, so debugger UI requests that core
        // routes through it land in this controller's nested handlers.
        core.SetSettingsSink(new ShellServices(this));
        // The host id is both the initial title and the base for later workspace-name titles.
        Title = baseTitle = bootstrapper.host.Id;
        menuBuilder = new MenuBuilder(core.workspaceSettings, imageResolver, Owner);
        toolBarBuilder = new ToolBarBuilder(core.workspaceSettings, imageResolver, errorReporter);
        dialogWindows = new CommonDialogWindows(this, core.SystematicNode.AddChild("CommonDialogs", null));
        toolWindows = new ToolWindowManager(this, core.SystematicNode.AddChild("ToolWindows", null));
        // Testing commands exist only with the /showtestcommands switch; TrimStart turns the
        // literal into the node name TestingDialogs.
        if (core.commandLine.HasSwitch("/showtestcommands"))
        {
            testingCommands = new TestingCommands(this, core.SystematicNode.AddChild("_TestingDialogs".TrimStart('_'), null));
        }
        busyScope = new DocumentChangeChecker(this);
        // Closing runs save confirmation, key presses are tried against the command scope, and
        // layout changes are forwarded to the view manager.
        DockController.Closing += OnDockClosing;
        DockController.KeyPressed += OnKeyPressed;
        DockController.LayoutChanged += OnLayoutChanged;
        // Icons and glyphs trees sit in the workspace folder; LoadTreeFiles reads them and
        // SaveWorkspaceState writes them when modified.
        iconsFile = Path.Combine(core.workspaceFolder, "icons.tree");
        glyphsFile = Path.Combine(core.workspaceFolder, "glyphs.tree");
        themeManager = new ThemeManager(this, Path.Combine(core.AppDataFolder, "Custom.theme"), Path.Combine(core.workspaceFolder, "fonts.tree"));
        // The layout store is both the workspace's layout provider and the holder of special
        // virtual-document locations used by CreateVirtualDocument.
        core.workspace.Layout = layoutStore = new DockLayoutStore(this);
        ErrorReporter.RegisterCommandTarget(core.SystematicNode, ideCommands = new CommonIDECommands(this), CommandFlags.None);
        DockController.ErrorRaised += OnDockError;
        augmentationManager = new OutlineAugmenterHost(core.SystematicNode.AddChild("DocumentAugmentationManager", null), this);
        traceTimeline = new TraceTimelineController(this);
        // Registers the docked presenter factory and the recorded debug session view and presenter
        // factories, so OpenDocumentInternal can create presenters for these document kinds.
        core.Projects.Documents.RegisterPresenter<IDockableDocumentHost>(new DocumentPresenter.DocumentPresenterFactory(this));
        core.Projects.Documents.AddFactory(new RecordedDebugSessionDocumentPresenter.ViewFactory());
        core.Projects.Documents.RegisterPresenter<PlaceholderView<RecordedDebugSessionDocumentPresenter.ModelImpl>>(new RecordedDebugSessionDocumentPresenter.PresenterFactory(this));
        core.Projects.Loaders.LoaderChanged += OnLoaderChanged;
        core.workspace.StateChanged += OnWorkspaceStateChanged;
        core.LanguageSystem.TokenColors = tokenColorRegistry;
        core.commandRouter.Notified += OnUpdateNotified;
        // commandServer stays null with the noipc switch; Dispose and SendIpcRequest use ?. to
        // allow for that.
        if (!core.commandLine.HasSwitch("noipc"))
        {
            commandServer = CommandServer.TryCreate(this, host.Tag);
        }
        core.navigator.ViewModelChanged += OnSearchSessionChanged;
        core.WorkspaceCommands.ActiveBuildChanged += OnActiveBuildChanged;
        core.WorkspaceCommands.BuildStatusChanged += OnBuildStatusChanged;
        core.WorkspaceCommands.BuildStarted += OnBuildStarted;
        core.debugger.StateChanged += OnDebugLifecycleChanged;
        ideServices = new IdeServices(this);
        // Registered after every field above is assigned, including ideServices.
        core.Repositories.Register<IWorkspaceContext>(this);
    }

    /// <summary>
    /// Reacts only to removal events carrying a loader id: IsVisible is called on the spot of each
    /// docked document whose path TargetID equals the removed loader. ToArray copies the dock
    /// contents first, so the loop does not enumerate the live collection.
    /// </summary>
    private void OnLoaderChanged(object sender, LoaderRegistry.LoaderEventArgs e)
    {
        LoaderRegistry.LoaderEventArgs.LoaderRemovedArgs removed = e as LoaderRegistry.LoaderEventArgs.LoaderRemovedArgs;
        if (removed != null && removed.LoaderId != null)
        {
            foreach (DockableDocument document in DockController.GetContents().OfType<DockableDocument>().ToArray())
            {
                if ((document as IDockableDocumentView)?.DocumentObject?.FullPath.TargetID == removed.LoaderId)
                {
                    document.Spot?.IsVisible();
                }
            }
        }
    }

    /// <summary>
    /// For a changed project item, calls Finish on every virtual document whose project-based
    /// request names that project, then calls IsVisible on the spot of each docked document whose
    /// owning project equals e.Item.Items; both loops iterate over copies.
    /// </summary>
    private void OnProjectItemChanged(SelectionEventArgs.ItemChangedEventArgs e)
    {
        foreach (VirtualDocumentPresenter presenter in virtualDocuments.Values.ToArray())
        {
            if (presenter.BelongsToProject(e.Item.ProjectId))
            {
                presenter.Finish();
            }
        }
        foreach (DockableDocument document in DockController.GetContents().OfType<DockableDocument>().ToArray())
        {
            if (((document as IDockableDocumentView)?.DocumentObject?.OwningProject) == e.Item.Items)
            {
                document.Spot?.IsVisible();
            }
        }
    }

    /// <summary>
    /// Opens or reuses the global DebugSessionSummary virtual document; if no presenter results or
    /// its document is not a DebugSessionSummaryDocument, nothing is shown.
    /// </summary>
    private void ShowDebugSessionSummary(DebugSessionInfo info)
    {
        (CreateVirtualDocument(new VirtualDocumentRequest.Global("internal:CommonGUI", "DebugSessionSummary"))?.VirtualDocument as DebugSessionSummaryDocument)?.ShowSummary(info);
    }

    /// <summary>
    /// Without a verb the update proceeds without asking; with one, the verb text is shown as a
    /// yes/no question. Start throws OperationCanceledException when the main window has not
    /// closed, and the empty catch swallows it, leaving IsHandled false and the file not started.
    /// </summary>
    private void OnUpdateNotified(object sender, UpdateEventArgs e)
    {
        if (e.verb == null || Owner.Messages.Show(e.verb, CommonMessageBoxImageType.Question))
        {
            try
            {
                Start();
                e.IsHandled = true;
                if (e.fileName != null)
                {
                    Process.Start(e.fileName);
                }
            }
            catch
            {
            }
        }
    }

    private void OnLayoutChanged(object sender, LayoutChangedEventArgs2 e)
    {
        core.workspace.ViewManager.OnLayoutChanged();
    }

    /// <summary>
    /// Converts the key to a gesture and tries it in the core node's command scope; a null node or
    /// scope yields null, which GetValueOrDefault turns into not handled.
    /// </summary>
    private void OnKeyPressed(KeyRoutingInfo.KeyInfo key)
    {
        bool? handled = ((ISystematicNode)core.SystematicNode)?.GetScope()?.TryExecute(key.ToGesture());
        key.SetHandled(handled.GetValueOrDefault());
    }

    /// <summary>
    /// Confirms saving all unsaved entries; a null saveWorkspace lets the private overload decide
    /// whether to offer saving a workspace. A cancelled dialog surfaces as
    /// OperationCanceledException.
    /// </summary>
    public void ConfirmSaveChanges(bool? saveWorkspace = default(bool?))
    {
        ConfirmSaveChanges(null, saveWorkspace);
    }

    /// <summary>
    /// Lazy iterator that yields, in this order, unsaved project documents (only when includeFiles
    /// is true), unsaved virtual documents, then projects whose IOperationHost reports IsComplete.
    /// ConfirmSaveChanges copies it into a list before showing the dialog.
    /// </summary>
    public IEnumerable<UnsavedEntry> GetUnsavedEntries(bool includeFiles)
    {
        if (includeFiles)
        {
            foreach (IProjectDocument document in core.documents.AllDocuments)
            {
                if (document.IsUnsaved)
                    yield return new UnsavedFileEntry(document);
            }
        }

        foreach (VirtualDocumentPresenter presenter in virtualDocuments.Values)
        {
            IDocument document = presenter.VirtualDocument;
            if (document != null && document.IsUnsaved)
                yield return new UnsavedVirtualEntry(document);
        }

        // A project counts as unsaved when its operation host reports IsComplete; the entry's Save
        // calls Finish on it.
        foreach (IDocumentContainer project in core.workspace.ProjectObjects)
        {
            IOperationHost operationHost = project as IOperationHost;
            if (operationHost != null && operationHost.IsComplete)
                yield return new ProjectUnsavedEntry(operationHost);
        }
    }

    /// <summary>
    /// With documents null, gathers every unsaved entry; otherwise builds file entries for exactly
    /// the given documents. The dialog result has three states: null (cancel) throws
    /// OperationCanceledException so callers can abort, true saves every listed entry, and false
    /// saves none and continues.
    /// </summary>
    private void ConfirmSaveChanges(IProjectDocument[] documents, bool? saveWorkspace)
    {
        using (busyScope.SuspendChecks())
        {
            List<UnsavedEntry> entries = new List<UnsavedEntry>();
            if (documents == null)
            {
                entries.AddRange(GetUnsavedEntries(true));
            }
            else
            {
                foreach (IProjectDocument document in documents)
                {
                    entries.Add(new UnsavedFileEntry(document));
                }
            }

            if (entries.Count > 0)
            {
                NamedItem[] items = entries.ToArray();
                bool? result = DocumentConfirmationDialog.Run(Owner, DocumentConfirmationDialog.SaveProfile, items);
                if (!result.HasValue)
                {
                    throw new OperationCanceledException();
                }
                if (result.GetValueOrDefault())
                {
                    foreach (UnsavedEntry entry in entries)
                    {
                        entry.Save();
                    }
                }
            }

            // Workspace step: true creates a workspace without a question; null offers it only
            // when any file or project is open and builds a summary question; false skips the
            // step.
            string dialogTitle = null;
            string question = null;
            if (saveWorkspace.GetValueOrDefault())
            {
                dialogTitle = "Create new workspace";
                question = null;
            }
            else if (!saveWorkspace.HasValue)
            {
                saveWorkspace = core.documents.AllDocuments.Length != 0 || core.workspace.ProjectObjects.Length != 0;
                dialogTitle = "Save workspace";
                string files = Pluralizer.Pluralize(core.documents.AllDocuments.Length, "file", Pluralizer.CountFormat.OmitZero);
                string projects = Pluralizer.Pluralize(core.workspace.ProjectObjects.Length, "project", Pluralizer.CountFormat.OmitZero);
                // WhereNotNullArray drops whichever count text is null before the rest are joined
                // with ", ".
                string summary = string.Join(", ", DataExtensions.WhereNotNullArray<string>(new string[] { files, projects }));
                question = "Would you like to save the current editor state (" + summary + ") as a reusable workspace?";
            }

            // The save dialog is reached only when no workspace name exists yet; cancelling it
            // leaves the workspace uninitialized without error.
            if (saveWorkspace.GetValueOrDefault() && string.IsNullOrEmpty(core.workspace.WorkspaceName))
            {
                if (question == null || Owner.Messages.Show(question, CommonMessageBoxImageType.Question))
                {
                    SaveFileDialog dialog = new SaveFileDialog { Title = dialogTitle, Filter = "Dravidor Workspace Files|*.sysworkspace", DefaultExt = ".sysworkspace" };
                    string fileName = dialog.ShowDialog().GetValueOrDefault() ? dialog.FileName : null;
                    if (fileName != null)
                    {
                        core.workspace.InitializeWorkspace(fileName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// e.IsEnabled is cleared for every closing event. An insertion is cancelled when GetIdeState
    /// reports Expanded. Otherwise the unsaved documents among the closing views go through
    /// ConfirmSaveChanges with saveWorkspace false, so no workspace question appears; cancelling
    /// that dialog cancels the close. Other exceptions are reported and leave IsCancelled unset.
    /// </summary>
    private void OnDockClosing(object sender, LayoutChangedEventArgs e)
    {
        try
        {
            e.IsEnabled = false;
            if (e.IsInsertion)
            {
                if (GetIdeState() == ExpansionState.Expanded)
                {
                    e.IsCancelled = true;
                }
            }
            else
            {
                // Views whose DocumentObject is null count as saved, because the ?. chain yields
                // null and ?? turns it into false.
                ConfirmSaveChanges(e.Elements.OfType<IDockableDocumentView>()
                    .Where(v => ((DocumentInfo2)v.DocumentObject)?.IsUnsaved ?? false)
                    .ArraySelect(v => v.DocumentObject), false);
            }
        }
        catch (OperationCanceledException)
        {
            e.IsCancelled = true;
        }
        catch (Exception ex)
        {
            Owner.Messages.ReportException(ex);
        }
    }

    /// <summary>
    /// Loads core settings, then the optional icons and glyphs trees from the workspace folder. A
    /// missing file is skipped, and a file that fails to load or apply is ignored silently, leaving
    /// that registry as it was.
    /// </summary>
    public void LoadTreeFiles(ILoadLogger logger)
    {
        core.LoadSettings(logger);
        if (File.Exists(iconsFile))
        {
            try
            {
                SettingsTree icons = SettingsTree.Load(iconsFile, false);
                Owner.Icons.LoadSettings(icons);
            }
            catch
            {
            }
        }
        if (File.Exists(glyphsFile))
        {
            try
            {
                SettingsTree glyphs = SettingsTree.Load(glyphsFile, false);
                Owner.Glyphs.LoadSettings(glyphs);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Sets the flag that ApplyThemeAndFonts requires, then asks core to raise its refreshed
    /// notification.
    /// </summary>
    public void MarkInitialized()
    {
        initialized = true;
        core.RaiseRefreshed();
    }

    /// <summary>
    /// Two independent steps, each logging its own failure: default fonts plus the host theme
    /// notification, then applying the settings document from themeManager. A failure in the first
    /// step does not stop the second.
    /// </summary>
    public void ApplyThemeAndFonts()
    {
        if (!initialized)
        {
            throw new Exception("The IDE has not been fully initialized");
        }
        try
        {
            CommonThemeKeys.Fonts.ProvideDefaultFonts();
            themeManager.NotifyHostThemeChanged();
        }
        catch (Exception ex)
        {
            errorReporter.LogError(ex, "failed to load theme", ErrorCategory.General);
        }
        try
        {
            Owner.Themes.ApplySettings(themeManager.LoadSettingsDocument(true));
        }
        catch (Exception ex)
        {
            errorReporter.LogError(ex, "failed to apply fonts", ErrorCategory.General);
        }
    }

    /// <summary>
    /// A null theme is ignored; otherwise its document is loaded and applied to Owner.Themes.
    /// </summary>
    internal void ApplyLayoutTheme(ThemeManager.FileTheme theme)
    {
        if (theme == null)
        {
            return;
        }
        SettingsTree document = theme.LoadDocument();
        Owner.Themes.ApplySettings(document);
    }

    public void AddWatchExpression(WatchExpressionRequest request, string engineId)
    {
        FindCompatibleGraphWindow(engineId).AddItem(request, engineId);
    }

    /// <summary>
    /// Shows the most recently activated graph window that is compatible with the engine id. When
    /// none is compatible, it requests the graphs window with a null instance id; EnsureNotNull
    /// covers a null instance list.
    /// </summary>
    private GraphToolWindow.ModelImpl FindCompatibleGraphWindow(string engineId)
    {
        foreach (GraphToolWindow.ModelImpl model in toolWindows.GetInstancesOfType<PortableDebugToolWindowType, GraphToolWindow.ModelImpl>(PortableDebugToolWindowType.Graphs).EnsureNotNull().OrderByDescending(w => w.LastActivationTime))
        {
            if (model.IsCompatibleWithGrapher(engineId))
            {
                return toolWindows.GetToolWindow<PortableDebugToolWindowType, GraphToolWindow.ModelImpl>(PortableDebugToolWindowType.Graphs, VisibilityMode.Visible, model.InstanceID);
            }
        }
        return toolWindows.GetToolWindow<PortableDebugToolWindowType, GraphToolWindow.ModelImpl>(PortableDebugToolWindowType.Graphs, VisibilityMode.Visible, null);
    }

    /// <summary>
    /// Confirmation can throw OperationCanceledException; the workspace is then neither closed nor
    /// laid out again.
    /// </summary>
    internal void ResetWorkspace(bool confirmSave = true)
    {
        if (confirmSave)
        {
            ConfirmSaveChanges();
        }
        core.workspace.Close();
        toolWindows.ApplyLayoutFromSettings();
    }

    /// <summary>
    /// Sets disposed before tearing down, so ImageResolver returns empty references and a layout
    /// reset skips ApplyLayoutFromSettings during and after disposal.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        commandServer?.Dispose();
        core.Dispose();
        toolWindows.Dispose();
    }

    /// <summary>
    /// Opens or reuses a presenter for the path and docks it. ForceNew turns off activation: the
    /// window is added or shown in Default mode instead of Visible, and the document is forced to
    /// load fully right away. New presenters are added to the dock, and existing ones are shown
    /// again through their spot. Returns null when no presenter results.
    /// </summary>
    public IDockableDocumentView OpenDocument2(DocumentPath path, IDocumentContainer container, OpenOptions options = OpenOptions.None)
    {
        DocumentOpenResult result = OpenDocumentInternal(ErrorReporter.CreateContext(core.documents), path, container, options);
        if (result.Presenter == null)
        {
            return null;
        }
        bool activate = (options & OpenOptions.ForceNew) == 0;
        VisibilityMode mode = activate ? VisibilityMode.Visible : VisibilityMode.Default;
        if (result.IsNew)
        {
            DockController.AddWindow((DockableDocument)result.Presenter.DockableDocument, mode, null);
        }
        else
        {
            (result.Presenter as DockableContent)?.Spot?.TryShow(mode);
        }
        if (!activate)
        {
            (result.Presenter as IFullyLoadableDocument)?.EnsureDocumentIsFullyLoaded();
        }
        return result.Presenter;
    }

    /// <summary>
    /// The opened view is held by a DisposalGuard. If the document already has a dockable view,
    /// that view is returned (and started unless ForceNew) without releasing the guard. Otherwise a
    /// presenter is created, and Release is called only after creation succeeds; a null presenter
    /// throws with the path in the message.
    /// </summary>
    private DocumentOpenResult OpenDocumentInternal(CommandContext2 context, DocumentPath path, IDocumentProvider location = null, OpenOptions options = OpenOptions.None)
    {
        using (DisposalGuard.Scope<IDocumentView> guard = DisposalGuard.Create<IDocumentView>(core.documents.OpenDocument(context, path, location, options, null)))
        {
            IDockableDocumentView existing = guard.GetValue().Document.View;
            if (existing != null)
            {
                if ((options & OpenOptions.ForceNew) == 0)
                {
                    existing.Start();
                }
                return new DocumentOpenResult(existing, false);
            }
            IDockableDocumentView created = core.Projects.Documents.CreatePresenter(guard.GetValue());
            if (created == null)
            {
                throw new Exception("Failed to create a presenter for " + path.ToString());
            }
            guard.Release();
            return new DocumentOpenResult(created, true);
        }
    }

    /// <summary>
    /// Clears the menu first, so a null target leaves it empty. The target can replace or reorder
    /// the command list through CustomizeContextMenu, which takes the array by ref.
    /// </summary>
    public void PopulateContextMenu2(ContextMenu menu, IFocusAware target)
    {
        menu.Items.Clear();
        if (target != null)
        {
            IMenuElement[] items = core.workspaceSettings.GetCommandsFor(target);
            (target as IContextMenuCustomizer)?.CustomizeContextMenu(ref items);
            contextMenuController.PopulateContextMenu(menu, items);
        }
    }

    /// <summary>
    /// FeatureFlags.Enabled makes the tool window Visible; without it, Default mode is used.
    /// </summary>
    IToolWindow2 IWorkspaceContext.GetOrCreate<T1>(T1 type, FeatureFlags flags)
    {
        VisibilityMode mode = VisibilityMode.Default;
        if ((flags & FeatureFlags.Enabled) != 0)
        {
            mode = VisibilityMode.Visible;
        }
        return toolWindows.GetToolWindow<T1, IToolWindow2>(type, mode, null);
    }

    /// <summary>
    /// Calls Start on the active document, if there is one.
    /// </summary>
    public void Flush()
    {
        core.activeDocument.GetActive()?.Start();
    }

    /// <summary>
    /// Builds a live watch from the debugger, expression settings from the settings file, two
    /// preference stores from the preferences file, and the debuggerPopupsGroup command group.
    /// </summary>
    public LiveWatchExpression CreateWatchSettings()
    {
        return new LiveWatchExpression(core.debugger,
            core.SettingsFile.GetPreferences<DebuggerExpressionSettings>(),
            ((PreferenceProvider)core.PreferencesFile).GetPreferences<DebuggerExpressionPreferences>(),
            this,
            debuggerPopupsGroup,
            ((PreferenceProvider)core.PreferencesFile).GetPreferences<LiveWatchPreferences>());
    }

    /// <summary>
    /// For a disassembly block with a valid location in a file outside every project, the block's
    /// source location becomes the fallback output and null is returned. Otherwise the document is
    /// opened, with noActivate mapped to ForceNew.
    /// </summary>
    public IOpenedDocument Open(DocumentPath path, int line = -1, int column = -1, DisassemblyBlock block = null, bool noActivate = false)
    {
        if (block != null)
        {
            DebuggerSourceLocation location = block.Location;
            if (location.IsValid && !core.Projects.ContainsFile(path))
            {
                core.SetFallbackOutput(new SourceLocationViewModel(core, block, path, null));
                return null;
            }
        }

        OpenOptions options = OpenOptions.None;
        if (noActivate)
        {
            options |= OpenOptions.ForceNew;
        }

        IDockableDocumentView view = OpenDocument2(path, null, options);
        DocumentPresenter presenter = view as DocumentPresenter;
        if (presenter != null && line >= 0)
        {
            // A line without a column places the caret at the line's indentation: the text "
            // return x;" gives column 4. A missing model or null text leaves column 0.
            if (column < 0)
            {
                column = 0;
                DocumentModel model = presenter.Pane.GetModel();
                if (model != null)
                {
                    string text = model.GetLine(line).Text;
                    if (text != null)
                    {
                        column = TextHelper.GetIndentation(text)?.Length ?? 0;
                    }
                }
            }
            presenter.GoToCoordinates(new SourceCoordinates(line, column));
        }
        // An adapter is returned even when the view is null or is not a DocumentPresenter.
        return new DocumentAdapter(view);
    }

    /// <summary>
    /// Keeps one presenter per canonical request key. A new presenter loads its document at once
    /// (loadNow true) and is docked at the location saved under its layout key, or with no location
    /// when none was saved. An existing presenter is only shown again. If document creation throws
    /// inside the constructor, nothing is added to the map.
    /// </summary>
    public ProjectDocument CreateVirtualDocument(VirtualDocumentRequest request)
    {
        string key = request.ToCanonicalString();
        VirtualDocumentPresenter presenter;
        if (!virtualDocuments.TryGetValue(key, out presenter))
        {
            presenter = virtualDocuments[key] = new VirtualDocumentPresenter(this, request, true, null);
            string layoutKey = presenter.LayoutKey;
            if (layoutKey != null)
            {
                DockController.AddWindow(presenter, VisibilityMode.Visible, layoutStore.GetSpecialLocation(layoutKey));
            }
            else
            {
                DockController.AddWindow(presenter, VisibilityMode.Visible, null);
            }
        }
        else
        {
            presenter.Spot?.TryShow(VisibilityMode.Visible);
        }
        return presenter;
    }

    /// <summary>
    /// Global requests go to the factory registered under their GlobalFactoryID and open the
    /// request's path. Project-based requests go to the workspace project whose Location equals the
    /// requested project, through its Toolbar cast as a provider; a null Toolbar yields null. An
    /// unknown factory id, a missing project or any other request type throws.
    /// </summary>
    private IDocument CreateVirtualDocumentObject(DocumentHost documentHost, VirtualDocumentRequest request)
    {
        VirtualDocumentRequest.Global globalRequest = request as VirtualDocumentRequest.Global;
        if (globalRequest != null)
        {
            DocumentFactoryBase factory;
            if (!virtualFactories.TryGetValue(globalRequest.GlobalFactoryID, out factory))
            {
                throw new Exception("Virtual document factory '" + globalRequest.GlobalFactoryID + "' is not regustered");
            }
            return ((IDocumentFactory)factory).OpenDocument(documentHost, globalRequest.Path);
        }

        VirtualDocumentRequest.ProjectBased projectRequest = request as VirtualDocumentRequest.ProjectBased;
        if (projectRequest != null)
        {
            IDocumentContainer project = core.workspace.ProjectObjects.FirstOrDefault(p => p.Location == projectRequest.Project);
            if (project == null)
            {
                throw new Exception("Missing project: " + projectRequest.Project.ToString());
            }
            return ((IVirtualDocumentProvider<VirtualDocumentRequest.ProjectBased>)project.Toolbar)?.OpenVirtualDocument(projectRequest);
        }

        throw new NotSupportedException("Unsupported request type: " + request?.GetType()?.Name);
    }

    /// <summary>
    /// Documents flagged MustRenameOnSave get a save dialog filtered to their extension plus all
    /// files, and cancelling returns without saving. Others are saved with the default
    /// DocumentPath.
    /// </summary>
    public void SaveDocument(IProjectDocument document)
    {
        DocumentPath newPath = default(DocumentPath);
        if (document.MustRenameOnSave)
        {
            string fileName = document.FullPath.FileName;
            string extension = NameSanitizer.GetExtension(fileName);
            string selectedPath = Owner.Dialogs.ShowFileDialog(new FileDialogOptions(FileDialogType.Save, "Save " + fileName + " as", extension + " files|*" + extension + "|All Files|*"));
            if (selectedPath == null)
            {
                return;
            }
            newPath = new DocumentPath(selectedPath, null, null);
        }
        document.Save(newPath);
    }

    /// <summary>
    /// Raised from OnWindowLoaded with the parsed command line; the first message collected in the
    /// args, from handlers or from failed path opens, is shown on the status bar.
    /// </summary>
    public event TypedEventHandler<MainController, MessageEventArgs3> StartupArgumentsReady;
    /// <summary>
    /// OnWindowLoaded schedules CheckEulaAcceptance at SystemIdle priority only when a handler is
    /// attached; the args carry the accepted EULA version in and out.
    /// </summary>
    public event TypedEventHandler<MainController, CancelableEventArgs> EulaCheckRequested;

    /// <summary>
    /// Runs when the main window has loaded. It records the window and hooks its Closed event,
    /// starts integration tests for /runtests, raises StartupArgumentsReady, schedules the EULA
    /// check, then opens positional paths and, when none are given, a path from the clipboard.
    /// </summary>
    internal void OnWindowLoaded(Window window)
    {
        mainWindow = window;
        window.Closed += OnMainWindowClosed;
        MessageEventArgs3 args = new MessageEventArgs3(core.commandLine);
        string testSuite, testFilter;
        if (args.Source.HasSwitch("/runtests", out testSuite, out testFilter))
        {
            IntegrationTestRunner runner = new IntegrationTestRunner(testSuite, testFilter);
            runner.RunTestsAsync(this);
        }
        StartupArgumentsReady?.Invoke(this, args);

        if (EulaCheckRequested != null)
        {
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(CheckEulaAcceptance), DispatcherPriority.SystemIdle);
        }

        string[] paths = args.Source.GetPositionalArgs();
        bool workspaceOpened = false;
        // Each path is classified: .sysworkspace opens a workspace, .sysproj a project, and an
        // existing directory a folder workspace. Any other path opens as a document, but first, if
        // no workspace was opened yet, the nearest ancestor holding .dravidoride is opened as a
        // workspace. A failure is recorded as a message and the remaining paths still run.
        foreach (string path in paths)
        {
            try
            {
                if (path.EndsWith(".sysworkspace", StringComparison.OrdinalIgnoreCase))
                {
                    ideCommands.OpenSpecificWorkspace(path, false, false);
                    workspaceOpened = true;
                }
                else if (path.EndsWith(".sysproj", StringComparison.OrdinalIgnoreCase))
                {
                    ideCommands.OpenSpecificProject(path);
                    workspaceOpened = true;
                }
                else if (NameSanitizer.IsValidPath(path) && Directory.Exists(path))
                {
                    ideCommands.OpenSpecificWorkspace(path, true, true);
                    workspaceOpened = true;
                }
                else
                {
                    if (!workspaceOpened)
                    {
                        string root = FindWorkspaceRoot(path);
                        if (root != null)
                        {
                            ideCommands.OpenSpecificWorkspace(root, true, false);
                            workspaceOpened = true;
                        }
                    }
                    OpenDocument2(new DocumentPath(path, null, null), null, OpenOptions.None);
                }
            }
            catch (Exception ex)
            {
                args.AddMessage(ex.Message);
            }
        }

        // Clipboard fallback runs only when no paths were given and the setting is on. The text
        // must be a single-line valid path to an existing file under 1048576 bytes (1 MiB) that
        // lies below a .dravidoride folder; that workspace opens, then the file. Failures are
        // reported, not thrown.
        if (paths.Length == 0 && core.commonSettings.Startup.OpenPathsFromClipboard)
        {
            try
            {
                string clipboardText = new ClipboardService(window).GetText();
                if (!DataExtensions.IsNullOrEmpty(clipboardText) && !clipboardText.Contains('\n') && NameSanitizer.IsValidPath(clipboardText) && File.Exists(clipboardText) && new FileInfo(clipboardText).Length < 1048576L)
                {
                    string root = FindWorkspaceRoot(clipboardText);
                    if (root != null)
                    {
                        core.StatusBar.ShowMessage("Clipboard contains a path to a valid file (" + clipboardText + "). Opening it...", null);
                        ideCommands.OpenSpecificWorkspace(root, true, false);
                        OpenDocument2(new DocumentPath(clipboardText, null, null), null, OpenOptions.None);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(core, ex, "failed to open path from clipboard");
            }
        }

        // Only the first collected message reaches the status bar.
        string message = args.FirstMessage();
        if (message != null)
        {
            core.StatusBar.ShowMessage(message, null);
        }
    }

    private void OnMainWindowClosed(object sender, EventArgs e)
    {
        mainWindowClosed = true;
    }

    /// <summary>
    /// Walks up from the path's directory to the root and returns the first directory containing a
    /// .dravidoride subdirectory, or null. For C:\w\src\a.c it checks C:\w\src, then C:\w, then
    /// C:\, where GetDirectoryName returns null and the loop ends.
    /// </summary>
    private string FindWorkspaceRoot(string path)
    {
        for (string dir = Path.GetDirectoryName(path); dir != null; dir = Path.GetDirectoryName(dir))
        {
            if (Directory.Exists(Path.Combine(dir, ".dravidoride")))
            {
                return dir;
            }
        }
        return null;
    }

    /// <summary>
    /// Writes everything through one LayoutWriter: each theme's document is applied to Owner.Themes
    /// and re-exported to the theme's file under its name, then core state is saved, then icons and
    /// glyphs are written only when modified, with their failures logged.
    /// </summary>
    public void SaveWorkspaceState(bool flag)
    {
        core.RegisterAllAssemblies();
        LayoutWriter writer = new LayoutWriter(flag);
        foreach (ThemeManager.FileTheme theme in themeManager.ThemeList)
        {
            SettingsTree document = theme.Document;
            Owner.Themes.ApplySettings(document);
            SettingsTree exported = Owner.Themes.ExportSettings();
            using (Stream stream = writer.OpenStream(theme.FilePath))
            {
                exported.Save(stream, SaveMode.Named, theme.Name);
            }
        }

        core.SaveWorkspaceState(writer);

        if (Owner.Icons.IsModified())
        {
            try
            {
                using (Stream stream = writer.OpenStream(iconsFile))
                {
                    Owner.Icons.ExportSettings().Save(stream, SaveMode.Default, null);
                }
            }
            catch (Exception ex)
            {
                errorReporter.LogError(ex, "failed to save " + iconsFile, ErrorCategory.General);
            }
        }

        if (Application.Current != null && File.Exists(iconsFile))
        {
            foreach (SettingsTree.SettingEntry entry in SettingsTree.Load(iconsFile, false).GetRoot().AllChildrenRecursively.OfType<SettingsTree.SettingEntry>())
            {
                if (!(entry.GetValue() == "UNDEFINED") && !entry.GetValue().Contains("{") && imageResolver.ResolveImageSource(entry.GetValue()).Source == null)
                {
                    throw new Exception("Invalid icon reference: " + entry.GetValue());
                }
            }
        }

        if (Owner.Glyphs.IsModified())
        {
            try
            {
                using (Stream stream = writer.OpenStream(glyphsFile))
                {
                    Owner.Glyphs.ExportSettings().Save(stream, SaveMode.Default, null);
                }
            }
            catch (Exception ex)
            {
                errorReporter.LogError(ex, "failed to save " + glyphsFile, ErrorCategory.General);
            }
        }
    }

    /// <summary>
    /// Closes the dock's owner window. If the main window's Closed handler has not run by then,
    /// throws OperationCanceledException and leaves disposed unchanged; otherwise marks the
    /// controller disposed.
    /// </summary>
    public void Start()
    {
        DockController.OwnerWindow?.Close();
        if (!mainWindowClosed)
        {
            throw new OperationCanceledException();
        }
        disposed = true;
    }

    public void Stop2()
    {
        DockController.OwnerWindow?.Activate();
    }

    /// <summary>
    /// Unlike OnWindowLoaded, checks for an existing directory first, then .sysproj. A lone
    /// argument that the workspace recognizes as a workspace file goes through OpenSpecificProject.
    /// Otherwise .sysworkspace opens a workspace and anything else opens as a document. No
    /// exception is caught here.
    /// </summary>
    public void OpenCommandLineArgs(string[] paths)
    {
        foreach (string path in paths)
        {
            if (Directory.Exists(path))
            {
                ideCommands.OpenSpecificWorkspace(path, true, false);
            }
            else if (path.EndsWith(".sysproj", StringComparison.OrdinalIgnoreCase))
            {
                ideCommands.OpenSpecificProject(path);
            }
            else
            {
                if (paths.Length == 1 && core.workspace.IsWorkspaceFile(new DocumentPath(path, null, null)))
                {
                    ideCommands.OpenSpecificProject(path);
                    continue;
                }
                if (path.EndsWith(".sysworkspace", StringComparison.OrdinalIgnoreCase))
                {
                    ideCommands.OpenSpecificWorkspace(path, false, false);
                }
                else
                {
                    OpenDocument2(new DocumentPath(path, null, null), null, OpenOptions.None);
                }
            }
        }
    }

    /// <summary>
    /// Dictionary.Add throws ArgumentException for a duplicate FactoryID.
    /// </summary>
    public void RegisterVirtualFactory(DocumentFactoryBase factory)
    {
        virtualFactories.Add(factory.FactoryID, factory);
    }

    public void RegisterTutorialProvider(ITutorialHandler provider)
    {
        tutorialProviders[provider.ID] = provider;
    }

    /// <summary>
    /// A null summary or an unknown provider id is ignored.
    /// </summary>
    public void OpenTutorial(TutorialSummary summary)
    {
        string providerId = summary != null ? summary.ProviderID : null;
        ITutorialHandler provider;
        if (providerId != null && tutorialProviders.TryGetValue(providerId, out provider))
        {
            provider.OnTutorialOpened(core.workspace.CreateWorkspaceReference(), summary);
        }
    }

    /// <summary>
    /// Registers the handler for the command on the command server; with no server (noipc), the
    /// call does nothing.
    /// </summary>
    public void SendIpcRequest(string command, Func<string, string> handler, bool flag = false)
    {
        commandServer?.RegisterCommand(command, handler, flag);
    }

    /// <summary>
    /// Save confirmation runs without a workspace question and can throw OperationCanceledException
    /// before any document is touched. Then IsVisible is called on each docked document's spot, and
    /// all document objects are closed after the suspend scope ends.
    /// </summary>
    public void CloseAllDocuments()
    {
        using (busyScope.SuspendChecks())
        {
            ConfirmSaveChanges(false);
            foreach (DockableDocument document in DockController.GetContents().OfType<DockableDocument>().ToArray())
            {
                document.Spot?.IsVisible();
            }
        }
        core.documents.CloseAllDocumentObjects(true);
    }

    /// <summary>
    /// Hands core a deferred action that resets the workspace with save confirmation and returns
    /// the state core reports; OnDockClosing cancels an insertion when this is Expanded.
    /// </summary>
    public ExpansionState GetIdeState()
    {
        return core.RunDeferredAction(() => ResetWorkspace(true));
    }

    /// <summary>
    /// Opens the named document under the internal:TerminalCommands provider with Activate, Silent,
    /// Focus and Hidden, then replaces its whole text with the command through a policy that allows
    /// every edit. Nothing happens when the view is not an IDockableProjectDocument.
    /// </summary>
    public void RunTerminalCommand(string command, string documentName)
    {
        DocumentPath path = new DocumentPath(documentName, "internal:TerminalCommands", false);
        IDockableProjectDocument document = OpenDocument2(path, null, OpenOptions.Activate | OpenOptions.Silent | OpenOptions.Focus | OpenOptions.Hidden) as IDockableProjectDocument;
        if (document != null)
        {
            document.Pane.GetModel().ApplyEdits(new AlwaysAllowPolicy(), new TextEdit[] { TextEdit.Create(command, ReplaceMode.ReplaceAll) });
        }
    }

    internal EndpointSelector GetTerminal(string endpoint)
    {
        if (terminalSettingsEditor == null)
        {
            terminalSettingsEditor = new TerminalSettingsEditor(((PreferenceProvider)core.PreferencesFile).GetPreferences<LowLevelTerminalPreferences>());
        }
        return new EndpointSelector(this, terminalSettingsEditor, endpoint);
    }

    /// <summary>
    /// Asks every serial-port terminal to disconnect from the port and remembers the ones that did.
    /// Returns null when none did; otherwise returns an IDisposable whose disposal reconnects
    /// exactly those terminals.
    /// </summary>
    public IDisposable DisconnectTerminals(string portName)
    {
        LowLevelTerminalToolControl.ModelImpl[] terminals = toolWindows.GetInstancesOfType<PortableToolWindowType, LowLevelTerminalToolControl.ModelImpl>(PortableToolWindowType.SerialPort);
        List<LowLevelTerminalToolControl.ModelImpl> disconnected = null;
        if (terminals == null)
        {
            terminals = Array.Empty<LowLevelTerminalToolControl.ModelImpl>();
        }
        foreach (LowLevelTerminalToolControl.ModelImpl terminal in terminals)
        {
            if (terminal.InnerController.Disconnect(portName))
            {
                if (disconnected == null)
                {
                    disconnected = new List<LowLevelTerminalToolControl.ModelImpl>();
                }
                disconnected.Add(terminal);
            }
        }
        if (disconnected != null)
        {
            return new DisposeHelper(() =>
            {
                foreach (LowLevelTerminalToolControl.ModelImpl terminal in disconnected)
                {
                    terminal.InnerController.Reconnect(true, 0);
                }
            });
        }
        return null;
    }

    private void OnDockError(object sender, ErrorEventArgs e)
    {
        ErrorReporter.ReportException(core, e.Exception, e.Message);
    }

    /// <summary>
    /// A name change rebuilds the title from baseTitle: a display name "demo" gives baseTitle + " -
    /// demo", and an empty name restores baseTitle alone. Item changes go to OnProjectItemChanged.
    /// </summary>
    private void OnWorkspaceStateChanged(ProjectWorkspace workspace, SelectionEventArgs e)
    {
        if (e is SelectionEventArgs.NameChangedEventArgs)
        {
            string name = NameSanitizer.GetDisplayName(core.workspace.WorkspacePath);
            if (string.IsNullOrEmpty(name))
            {
                Title = baseTitle;
                return;
            }
            Title = baseTitle + " - " + name;
            return;
        }
        SelectionEventArgs.ItemChangedEventArgs itemChanged = e as SelectionEventArgs.ItemChangedEventArgs;
        if (itemChanged != null)
        {
            OnProjectItemChanged(itemChanged);
        }
    }

    /// <summary>
    /// Each non-null search session is presented in the symbol results window in Default mode,
    /// which does not force the window visible.
    /// </summary>
    private void OnSearchSessionChanged(IPresenterItem item, ISearchSession session)
    {
        if (session != null)
        {
            toolWindows.GetToolWindow<PortableToolWindowType, SymbolResultsToolWindow.ModelImpl>(PortableToolWindowType.SymbolResults, VisibilityMode.Default, null).PresentOperation(session, true);
        }
    }

    /// <summary>
    /// Reacts only to active-build changes while a build is active: it shows "Build started..." and
    /// opens the Output window when the setting asks for it.
    /// </summary>
    private void OnActiveBuildChanged(ProjectBuilder builder, BuildChangedArgs e)
    {
        if (core.WorkspaceCommands.ActiveBuild != null && e is BuildChangedArgs.ActiveBuildChangedArgs)
        {
            core.StatusBar.ShowMessage("Build started...", null);
            if (core.commonSettings.Build.ShowOutputWindowWhenBuilding)
            {
                toolWindows.OpenCommonToolWindow(CommonToolWindowType.Output, VisibilityMode.Visible);
            }
        }
    }

    /// <summary>
    /// Any status message goes to the status bar. The Errors window opens only when the setting is
    /// on and a Failed build's log holds at least one Error-type message; a null log or message
    /// list counts as no errors.
    /// </summary>
    private void OnBuildStatusChanged(BuildOperation operation, EventArgs e)
    {
        StatusReport statusMessage = operation.Status.StatusMessage;
        if (statusMessage != null)
        {
            core.StatusBar.ShowMessage(statusMessage.ToDisplayText(), null);
        }
        if (core.commonSettings.Build.ShowErrorsWindowWhenBuildFailed && operation.Status.State == ObservableBuildStatus.AdvancedBuildStatus.Failed)
        {
            BuildLog2 log = operation.BuildLogSource;
            bool hasErrors = log != null && (log.AllMessages?.Any(m => m.Record.Type == ParsedBuildMessageType.Error) ?? false);
            if (hasErrors)
            {
                toolWindows.OpenCommonToolWindow(CommonToolWindowType.Errors, VisibilityMode.Visible);
            }
        }
    }

    /// <summary>
    /// On a Started event, saves unsaved virtual documents and finishes completed project
    /// operations before the build; project files are left out because includeFiles is false.
    /// </summary>
    private void OnBuildStarted(object sender, ProjectBuilder.BuildStartedArgs e)
    {
        if (e is ProjectBuilder.BuildStartedArgs.Started)
        {
            foreach (UnsavedEntry entry in GetUnsavedEntries(false))
            {
                entry.Save();
            }
        }
    }

    /// <summary>
    /// The summary is shown only for a stop event that carries session info.
    /// </summary>
    private void OnDebugLifecycleChanged(object sender, DebugLifecycleEventArgs e)
    {
        DebugLifecycleEventArgs.DebugStopped stopped = e as DebugLifecycleEventArgs.DebugStopped;
        if (stopped != null && stopped.SessionInfo != null)
        {
            ShowDebugSessionSummary(stopped.SessionInfo);
        }
    }

    /// <summary>
    /// Passes the stored accepted EULA version to the handlers. If a handler cancels the args and
    /// the value has changed, the new version is written and saved. If none cancels, Start is
    /// called. Every exception, including Start's OperationCanceledException, is swallowed.
    /// </summary>
    private void CheckEulaAcceptance()
    {
        try
        {
            PreferenceStore<CommonIDEPreferences> preferences = ((PreferenceProvider)core.PreferencesFile).GetPreferences<CommonIDEPreferences>();
            CancelableEventArgs args = new CancelableEventArgs { Value = ((PreferenceHolder<CommonIDEPreferences>)preferences).Value.AcceptedEULAVersion };
            EulaCheckRequested.Invoke(this, args);
            if (args.IsCanceled)
            {
                if (((PreferenceHolder<CommonIDEPreferences>)preferences).Value.AcceptedEULAVersion != args.Value)
                {
                    preferences.MarkUnsaved().AcceptedEULAVersion = args.Value;
                    preferences.TrySaveIfDirty();
                }
            }
            else
            {
                Start();
            }
        }
        catch
        {
        }
    }

    private class ImageResolver : IImageResolver, global::ImageResolver, IconStore
    {
        private MainController controller;
        private readonly Dictionary<string, string> imagePaths = new Dictionary<string, string>();
        private readonly Dictionary<string, IconBitmap> loadedIcons = new Dictionary<string, IconBitmap>();

        public ImageResolver(MainController controller)
        {
            this.controller = controller;
            // The platform picks the win or lin variant of the two folder icons; the paths are
            // built by plain concatenation onto host.Title.
            string baseDir = this.controller.host.Title;
            string platform = FeatureFlags2.IsWindows() ? "win" : "lin";
            ImagePaths["folder.open"] = baseDir + "Files/ThemedFolders/folder_open_" + platform + ".png";
            ImagePaths["folder.closed"] = baseDir + "Files/ThemedFolders/folder_closed_" + platform + ".png";
        }

        public Dictionary<string, string> ImagePaths
        {
            get { return imagePaths; }
        }

        Dictionary<string, string> global::ImageResolver.Entries => imagePaths;

        /// <summary>
        /// The icon that the portable views show for the name: the image file that it resolves to,
        /// or none.
        /// </summary>
        ImageIcon global::ImageResolver.Resolve(string name)
        {
            // Only existing files become portable icons; pack URIs and missing files give the
            // default ImageIcon.
            string source = ResolveImageSource(name).Source;
            if (source == null || !File.Exists(source))
                return default(ImageIcon);
            return new ImageIcon(new Avalonia.Media.Imaging.Bitmap(source), null, name);
        }

        /// <summary>
        /// The menu icon of the name, loaded once: the WPF image for a file or pack URI, and the
        /// Avalonia image as well for a file; null when the name resolves to no image.
        /// </summary>
        public IconBitmap GetOrLoadBitmap(string name)
        {
            // Results are cached per name under a lock, null included, so a name that resolved to
            // nothing is not retried. A file source yields a WPF image from its full path plus an
            // Avalonia bitmap, a pack URI yields only the WPF image, and a missing file gives
            // null.
            if (name == null)
                return null;
            lock (loadedIcons)
            {
                if (loadedIcons.TryGetValue(name, out IconBitmap icon))
                    return icon;
                string source = ResolveImageSource(name).Source;
                if (source != null)
                {
                    bool isFile = !source.StartsWith("pack://") && File.Exists(source);
                    if (isFile || source.StartsWith("pack://"))
                        icon = new IconBitmap(new System.Windows.Media.Imaging.BitmapImage(new Uri(isFile ? Path.GetFullPath(source) : source)), isFile ? new Avalonia.Media.Imaging.Bitmap(source) : null);
                }
                return loadedIcons[name] = icon;
            }
        }

        public ImageReference ResolveImageSource(string name)
        {
            if (controller.disposed)
            {
                return default(ImageReference);
            }
            if (name?.StartsWith("@") == true && controller.host.Title != null)
            {
                return new ImageReference(controller.host.Title + name.Substring(1));
            }
            if (name?.StartsWith("pack://") == true)
            {
                return new ImageReference(name);
            }
            return default(ImageReference);
        }
    }

    /// <summary>
    /// Bridges the dock layout and workspace persistence: Handler exports the dock layout with the
    /// saved virtual-document locations and its setter restores or resets the layout, CreateTab
    /// rebuilds tabs from saved XML, and the ISaveable members move tool window locations in and
    /// out.
    /// </summary>
    private class DockLayoutStore : ITabFactory, IValueRegistry
    {
        private MainController controller;
        private readonly Dictionary<string, DockableObjectLocation> specialLocations = new Dictionary<string, DockableObjectLocation>();

        public DockLayoutStore(MainController controller)
        {
            this.controller = controller;
        }

        public IStringHandler Handler
        {
            get
            {
                // Each read copies specialLocations into the layout extension, creating the
                // extension if absent; a null layout is still wrapped.
                DockLayout layout = controller.DockController.GetLayout();
                if (layout != null)
                {
                    if (layout.Extension == null)
                    {
                        layout.Extension = new DockLayoutExtension();
                    }
                    layout.Extension.SpecialDocumentLocations = specialLocations
                        .Select(kv => new DockLayoutExtension.SpecialDocumentLocationEntry { Key = kv.Key, Location = kv.Value })
                        .ToArray();
                }
                return new LayoutWrapper(layout);
            }
            // Clears the saved locations first. A LayoutWrapper restores its saved special
            // locations and applies its layout. Any other value, null included, resets the dock,
            // drops every virtual presenter from the map and, unless disposed, reapplies tool
            // window layout from settings.
            set
            {
                specialLocations.Clear();
                LayoutWrapper wrapper = value as LayoutWrapper;
                if (wrapper != null)
                {
                    foreach (DockLayoutExtension.SpecialDocumentLocationEntry entry in wrapper.Layout.Extension?.SpecialDocumentLocations ?? Array.Empty<DockLayoutExtension.SpecialDocumentLocationEntry>())
                    {
                        specialLocations[entry.Key] = entry.Location;
                    }
                    controller.DockController.ApplyLayout(wrapper.Layout, this, false);
                    return;
                }
                controller.DockController.ResetLayout();
                controller.virtualDocuments.Clear();
                if (!controller.disposed)
                {
                    controller.toolWindows.ApplyLayoutFromSettings();
                }
            }
        }

        /// <summary>
        /// Returns null for a missing file, and also for a file that fails to deserialize, logging
        /// that failure.
        /// </summary>
        public IStringHandler CreateHandler(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                return new LayoutWrapper(ConfigSerializer.Deserialize<DockLayout>(path, Array.Empty<Type>()));
            }
            catch (Exception ex)
            {
                controller.errorReporter.LogError(ex, "failed to load " + path, ErrorCategory.General);
                return null;
            }
        }

        /// <summary>
        /// Same pattern as CreateHandler, for the tool window location list.
        /// </summary>
        public ISaveable Lookup(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                return ConfigSerializer.Deserialize<ToolWindowLocationList>(path, Array.Empty<Type>());
            }
            catch (Exception ex)
            {
                controller.errorReporter.LogError(ex, "failed to load " + path, ErrorCategory.General);
                return null;
            }
        }

        public ISaveable Transform(ISaveable state, bool commit)
        {
            // A state that is not a ToolWindowLocationList is replaced by a new list. Current
            // locations are merged into it, and with commit every slot is committed as well.
            ToolWindowLocationList locations = state as ToolWindowLocationList ?? new ToolWindowLocationList();
            controller.toolWindows.MergeLocationsInto(locations);
            if (commit)
            {
                controller.toolWindows.CommitAllSlots();
            }
            return locations;
        }

        public void Apply(DockPerspective perspective, ISaveable current, ISaveable saved)
        {
            // Casts that fail pass null for the current or saved list.
            controller.toolWindows.ApplyLocations(perspective, current as ToolWindowLocationList, saved as ToolWindowLocationList, null);
        }

        /// <summary>
        /// Rebuilds a tab from its saved element by name. Temporary documents are dropped (null),
        /// documents reopen in Preview within their owning project, virtual documents reuse or add
        /// an unloaded presenter under their key, and tool windows are looked up by key. A
        /// duplicate tool window gives null; any other failure gives a stub tab holding the persist
        /// string, element and exception.
        /// </summary>
        public IDockableTab CreateTab(string persistString, XmlElement element)
        {
            try
            {
                switch (element != null ? element.Name : null)
                {
                    case "Document":
                        DocumentViewDefinition definition = ConfigSerializer.Deserialize<DocumentViewDefinition>(element, Array.Empty<Type>());
                        if (definition.IsTemporary)
                        {
                            return null;
                        }
                        IDocumentContainer project = controller.core.workspace.GetProjectObject(definition.OwningProject);
                        DocumentOpenResult result = controller.OpenDocumentInternal(ErrorReporter.CreateContext(controller.core.documents), definition.Path, project, OpenOptions.Preview);
                        if (result.Presenter != null)
                        {
                            return (IDockableTab)result.Presenter.DockableDocument;
                        }
                        throw new Exception("Failed to open " + definition.Path.ToString());

                    case "VirtualDocument":
                        VirtualDocumentViewDefinition virtualDefinition = ConfigSerializer.Deserialize<VirtualDocumentViewDefinition>(element, Array.Empty<Type>());
                        // loadNow is false, so the document is created only when the tab's Control
                        // is first read.
                        return controller.virtualDocuments.GetOrInsert(virtualDefinition.Request.ToCanonicalString(),
                            canonicalKey => new VirtualDocumentPresenter(controller, virtualDefinition.Request, false, virtualDefinition.Title));

                    case "ToolWindow":
                        ToolWindowKey toolWindowKey = ToolWindowKey.FromXmlElement(element);
                        if (!toolWindowKey.IsValid)
                        {
                            throw new NotSupportedException("Incomplete tool window reference");
                        }
                        IDockableTab toolWindow = controller.toolWindows.GetToolWindowContent(toolWindowKey);
                        if (toolWindow != null)
                        {
                            return toolWindow;
                        }
                        throw new NotSupportedException("Unknown tool window: " + element.OuterXml);

                    default:
                        throw new Exception("Unknown dockable object: " + element.Name);
                }
            }
            catch (DuplicateToolWindowException2)
            {
                return null;
            }
            catch (Exception ex)
            {
                string name = element != null ? element.Name : null;
                if (name == "Document" || name == "VirtualDocument")
                {
                    return new FailedDockableObjectStub.DocumentModelImpl(persistString, element, ex, controller.Owner);
                }
                return new FailedDockableObjectStub.ModelImpl(persistString, element, ex, controller.Owner);
            }
        }

        internal DockableObjectLocation GetSpecialLocation(string key)
        {
            DockableObjectLocation location;
            if (specialLocations.TryGetValue(key, out location))
            {
                return location;
            }
            return null;
        }

        /// <summary>
        /// Called from VirtualDocumentPresenter.OnDockAction at the Linking stage;
        /// CreateVirtualDocument reads the location back when it docks a new presenter with the
        /// same layout key.
        /// </summary>
        internal void SetSpecialLocation(string key, DockableObjectLocation location)
        {
            specialLocations[key] = location;
        }

        private class LayoutWrapper : IStringHandler
        {
            public readonly DockLayout Layout;

            public LayoutWrapper(DockLayout layout)
            {
                Layout = layout;
            }

            /// <summary>
            /// Creates the target directory before saving, so a first save into a new folder
            /// succeeds.
            /// </summary>
            public void Handle(string path)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                ConfigSerializer.Save(Layout, path, Array.Empty<Type>());
            }
        }
    }

    /// <summary>
    /// Named item shown in the save confirmation dialog; Save persists whatever the entry stands
    /// for.
    /// </summary>
    public abstract class UnsavedEntry : NamedItem
    {
        public abstract void Save();

        public UnsavedEntry(string name) : base(name)
        {
        }
    }

    public class UnsavedFileEntry : UnsavedEntry
    {
        private readonly IProjectDocument document;

        public UnsavedFileEntry(IProjectDocument document) : base(document.FullPath.FileName)
        {
            this.document = document;
        }

        /// <summary>
        /// Passes the default DocumentPath, as SaveDocument does for documents that need no rename.
        /// </summary>
        public override void Save()
        {
            document.Save(default(DocumentPath));
        }
    }

    public class UnsavedVirtualEntry : UnsavedEntry
    {
        private IDocument document;

        public UnsavedVirtualEntry(IDocument document) : base(document.Title)
        {
            this.document = document;
        }

        public override void Save()
        {
            document.Save();
        }
    }

    /// <summary>
    /// Serves debugger UI requests by opening tool windows, virtual documents and editors through
    /// the controller; ShellServices exposes it as Pipeline.
    /// </summary>
    private class DebuggerCommandHandler : IParserSink, DebuggerUI, IWindowFactory
    {
        private MainController controller;

        public DebuggerCommandHandler(MainController controller)
        {
            this.controller = controller;
        }

        /// <summary>
        /// Each show command opens its debug tool window as Visible; the expression settings
        /// command opens global settings at the debug expression page; any other value is ignored.
        /// </summary>
        public void ExecuteCommand(DebuggerGuiCommand command)
        {
            switch (command)
            {
                case DebuggerGuiCommand.ShowCallStack:
                    controller.toolWindows.GetToolWindow<PortableDebugToolWindowType, object>(PortableDebugToolWindowType.CallStack, VisibilityMode.Visible, null);
                    return;
                case DebuggerGuiCommand.ShowThreads:
                    controller.toolWindows.GetToolWindow<PortableDebugToolWindowType, object>(PortableDebugToolWindowType.Threads, VisibilityMode.Visible, null);
                    return;
                case DebuggerGuiCommand.ShowAutoWatch:
                    controller.toolWindows.GetToolWindow<PortableDebugToolWindowType, object>(PortableDebugToolWindowType.AutoWatch, VisibilityMode.Visible, null);
                    return;
                case DebuggerGuiCommand.ShowLocals:
                    controller.toolWindows.GetToolWindow<PortableDebugToolWindowType, object>(PortableDebugToolWindowType.Locals, VisibilityMode.Visible, null);
                    return;
                case DebuggerGuiCommand.ShowExpressionSettings:
                    controller.dialogWindows.ShowGlobalSettings(null, GlobalSettingsShortcut.DebugExpressionSetings);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Uses the global Disassembly virtual document; a refresh is marked pending only when that
        /// document exists and activation is requested.
        /// </summary>
        public void ShowDisassembly(AddressExpression address, bool activate)
        {
            DisassemblyDocument2 document = controller.CreateVirtualDocument(new VirtualDocumentRequest.Global("internal:CommonGUI", "Disassembly"))?.VirtualDocument as DisassemblyDocument2;
            document?.ShowSource(address);
            if (document != null && activate)
            {
                controller.core.debugger.MarkRefreshPending();
            }
        }

        public void ShowMemory(ulong address, long size, string expression)
        {
            controller.toolWindows.GetToolWindow<PortableDebugToolWindowType, MemoryToolWindow.ModelImpl>(PortableDebugToolWindowType.Memory, VisibilityMode.Visible, null).GoToAddress(address, size, expression);
        }

        public void CreateDataBreakpoint(ulong address, int size)
        {
            controller.toolWindows.GetToolWindow<DebugToolWindowType, BreakpointsToolWindow.ModelImpl>(DebugToolWindowType.Breakpoints, VisibilityMode.Visible, null).CreateDataBreakpoint(address, size);
        }

        public IOpenedDocument GoToSource(DebuggerSourceLocation location, DisassemblyBlock block = null, bool noActivate = false)
        {
            // Column -1 makes Open place the caret at the line's indentation.
            return controller.Open(location.File, location.ZeroBasedLine, -1, block, noActivate);
        }

        /// <summary>
        /// Each wrapper kind is handled only when its Owner is OutputMode.None. A string detail
        /// runs as a terminal command in the "Debugger Snippet" document, a memory detail opens the
        /// memory window at its address with size 0, and a plottable detail is plotted by its full
        /// expression name, with errors reported.
        /// </summary>
        public void OpenDetail(DetailWrapperBase detail)
        {
            StringDetailWrapper stringDetail = detail as StringDetailWrapper;
            if (stringDetail != null && stringDetail.Owner == OutputMode.None)
            {
                string text = ((IExpressionValueSource<string>)stringDetail.Detail)?.GetSnapshot()?.GetValue();
                if (text != null)
                {
                    controller.RunTerminalCommand(text, "Debugger Snippet");
                }
            }

            MemoryDetailWrapper memoryDetail = detail as MemoryDetailWrapper;
            if (memoryDetail != null && memoryDetail.Owner == OutputMode.None)
            {
                ulong? address = ((IExpressionValueSource<AddressInfo>)memoryDetail.Detail)?.GetSnapshot()?.GetValue()?.GetAddress();
                if (address.HasValue)
                {
                    ShowMemory(address.GetValueOrDefault(), 0L, null);
                }
            }

            PlottableDetailWrapper plottableDetail = detail as PlottableDetailWrapper;
            if (plottableDetail != null && plottableDetail.Owner == OutputMode.None)
            {
                string fullName = plottableDetail.Detail?.GetExpression()?.FullName;
                if (fullName != null)
                {
                    try
                    {
                        WatchExpressionRequest request = new WatchExpressionRequest(fullName);
                        controller.core.debugger.Navigator.PlotExpression(request, null);
                    }
                    catch (Exception ex)
                    {
                        controller.Owner.ReportException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the most recently activated watch window compatible with the engine. Otherwise
        /// LiveMemory requests go to the "preset:Live Watch" instance and all others to the default
        /// instance.
        /// </summary>
        public void AddToWatch(WatchExpressionRequest request, string engineId, WatchRequestSink sink)
        {
            WatchToolWindow.ModelImpl window = null;
            foreach (WatchToolWindow.ModelImpl model in controller.toolWindows.GetInstancesOfType<PortableDebugToolWindowType, WatchToolWindow.ModelImpl>(PortableDebugToolWindowType.Watch).EnsureNotNull().OrderByDescending(w => w.LastActivationTime))
            {
                if (model.IsCompatibleEngineID(engineId))
                {
                    window = controller.toolWindows.GetToolWindow<PortableDebugToolWindowType, WatchToolWindow.ModelImpl>(PortableDebugToolWindowType.Watch, VisibilityMode.Visible, model.InstanceID);
                    break;
                }
            }
            if (window == null)
            {
                if (engineId == "LiveMemory")
                {
                    window = controller.toolWindows.GetToolWindow<PortableDebugToolWindowType, WatchToolWindow.ModelImpl>(PortableDebugToolWindowType.Watch, VisibilityMode.Visible, "preset:Live Watch");
                }
                else
                {
                    window = controller.toolWindows.GetToolWindow<PortableDebugToolWindowType, WatchToolWindow.ModelImpl>(PortableDebugToolWindowType.Watch, VisibilityMode.Visible, null);
                }
            }
            window.AddItem(request, sink);
        }

        public void PlotExpression(WatchExpressionRequest request, string engineId)
        {
            controller.AddWatchExpression(request, engineId);
        }

        /// <summary>
        /// Asks before leaving the recorded event; answering yes clears the timeline's selected
        /// event.
        /// </summary>
        public void OnTargetStopped(DebugProcess process)
        {
            try
            {
                if (controller.Owner.Messages.Show("The target stopped while you were viewing a recorded event. Would you like to navigate to the actual stop?", CommonMessageBoxImageType.Question))
                {
                    controller.traceTimeline.Session.SelectedEvent = null;
                }
            }
            catch (Exception ex)
            {
                controller.Owner.ReportException(ex);
            }
        }

        /// <summary>
        /// Null before the main window has loaded; otherwise disposing the result restores the
        /// window that was in the foreground before.
        /// </summary>
        public IDisposable BringToForeground()
        {
            if (controller.mainWindow != null)
            {
                return new ForegroundWindowRestorer(controller.mainWindow);
            }
            return null;
        }

        /// <summary>
        /// A brush given in the node wins. Otherwise the first solid theme default color not used
        /// by an existing LinearRenderer is taken, falling back to a random RGB color when all are
        /// taken. With defaults red, green, blue and existing red and blue lines, green is chosen.
        /// </summary>
        public GeometryNotifier ParseNode(XmlNode node, IGeometrySource[] existing)
        {
            double thickness = 2d;
            SolidColorBrush brush = LinearRenderer.ParseBrush(node);
            if (brush != null)
            {
                return new LinearRenderer(brush, thickness, 5d);
            }

            HashSet<Color> usedColors = existing.EnsureNotNull()
                .OfType<LinearRenderer>()
                .Select(r => r.Color)
                .Where(c => c.HasValue)
                .Select(c => c.Value)
                .ToHashSet2(null);

            PreferenceStore<GraphPresenterTheme> theme = controller.Owner.Themes.GetPreferences<GraphPresenterTheme>();
            SolidColorBrush selected = null;
            foreach (Brush candidate in ((PreferenceHolder<GraphPresenterTheme>)theme).Value.DefaultColors.AllColors)
            {
                SolidColorBrush solid = candidate as SolidColorBrush;
                if (solid != null && !usedColors.Contains(solid.Color))
                {
                    selected = solid;
                    break;
                }
            }
            if (selected == null)
            {
                Random random = new Random();
                selected = new SolidColorBrush(Color.FromRgb((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)));
            }
            return new LinearRenderer(selected, thickness, 5d);
        }

        /// <summary>
        /// The wait dialog appears only while the tracker position is above zero; cancelling it
        /// calls the tracker's Reset.
        /// </summary>
        public void Register(IPositionTracker tracker)
        {
            if (tracker.Position > 0)
            {
                controller.Owner.Dialogs.RunWaitContext(new ParsingWaitContext(tracker));
            }
        }

        public IToolWindow2 CreateWindow(PortableDebugToolWindowType type)
        {
            return controller.toolWindows.GetToolWindow<PortableDebugToolWindowType, IToolWindow2>(type, VisibilityMode.Visible, null);
        }

        /// <summary>
        /// Records the current foreground window through user32, brings the given window forward,
        /// and on Dispose restores the recorded window unless GetForegroundWindow returned a zero
        /// handle.
        /// </summary>
        public class ForegroundWindowRestorer : IDisposable
        {
            private IntPtr previousWindow;

            [DllImport("user32.dll")]
            private static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll")]
            private static extern bool SetForegroundWindow(IntPtr hWnd);

            public ForegroundWindowRestorer(Window window)
            {
                previousWindow = GetForegroundWindow();
                SetForegroundWindow(new WindowInteropHelper(window).Handle);
            }

            public void Dispose()
            {
                if (previousWindow != IntPtr.Zero)
                {
                    SetForegroundWindow(previousWindow);
                }
            }
        }

        /// <summary>
        /// Wait context that counts as done once the tracker position drops to zero or below; its
        /// cancel handler is the tracker's Reset, and DoStart does nothing.
        /// </summary>
        private class ParsingWaitContext : SimpleWaitContext
        {
            private IPositionTracker tracker;

            public ParsingWaitContext(IPositionTracker tracker)
            {
                this.tracker = tracker;
                CancelHandler = new ThreadStart(this.tracker.Reset);
                Title = "Waiting for background parsing";
                Text = "Recently visited sources are being parsed to allow syntax highlighting when viewing recorded debug session.";
            }

            public override bool IsDone
            {
                get { return tracker.Position <= 0; }
            }

            protected override void DoStart()
            {
            }
        }
    }

    /// <summary>
    /// Keeps the trace view model in step with the debugger: it derives a RunState from the
    /// debugger, polls live sessions every 200 ms while enabled, and forwards selections between
    /// the view model and the session controller.
    /// </summary>
    public class TraceTimelineController : ITraceSession
    {
        private MainController controller;
        private ITimerControl pollTimer;
        private readonly TraceViewModel viewModel;
        private RunState state;
        private bool enabled;

        public TraceViewModel Session
        {
            get { return viewModel; }
        }

        public event EventHandler Updated;
        public event ValueChangedHandler<ITraceSession, RunState> StateChanged;

        public ISimplifiedTraceViewingSession Viewer
        {
            get { return controller.core.debugger.SessionController.ActiveSession; }
        }

        /// <summary>
        /// Closes the session of the active document when that document is a DocumentPresenter
        /// whose project reference is an IDocumentSession.
        /// </summary>
        public void Start()
        {
            ((controller.core.activeDocument.GetActive() as DocumentPresenter)?.ProjectReference as IDocumentSession)?.Close();
        }

        /// <summary>
        /// Handles a clicked trace link: event links select their event, memory-range links open
        /// memory at the start address, and type links look up a frame for the type. The chosen
        /// frame is then selected, a tooltip with the lookup description may appear, and the
        /// timeline window is requested as Hidden.
        /// </summary>
        public void Attach(LinkActivatedEventArgs args)
        {
            TraceLink.Target target = args.Info;
            IAnnotationLoader annotations = controller.core.debugger.Annotations;

            TraceLink.Target.EventTarget eventTarget = target as TraceLink.Target.EventTarget;
            if (eventTarget != null)
            {
                // Links number events from 1 and the session controller from 0, so link event 5
                // selects index 4.
                controller.core.debugger.SessionController.SelectEvent(eventTarget.EventNumber - 1);
            }

            TraceLink.Target.MemoryRangeTarget rangeTarget = target as TraceLink.Target.MemoryRangeTarget;
            if (rangeTarget != null)
            {
                RecordedEventAnnotationCollection.EvaluatedMemoryRangeRecord startRecord = annotations.GetMemoryRange(rangeTarget.Start.GetRecordId());
                RecordedEventAnnotationCollection.EvaluatedMemoryRangeRecord endRecord = annotations.GetMemoryRange(rangeTarget.End.GetRecordId());
                ulong? startAddress = startRecord.ToAddress(rangeTarget.Start.GetOffset());
                ulong? endAddress = endRecord.ToAddress(rangeTarget.End.GetOffset());
                if (startAddress.HasValue)
                {
                    // The size includes the last element: start 0x1000, end 0x1010 and element
                    // size 4 give 16 + 4 = 20 bytes. A missing end, or one before the start,
                    // leaves size 0.
                    long size = 0L;
                    if (endAddress.HasValue && endAddress.Value >= startAddress.Value)
                    {
                        size = (long)(endAddress.Value - startAddress.Value) + startRecord.ElementSize;
                    }
                    controller.core.debugger.Navigator.ShowMemory(startAddress.Value, size, null);
                }
            }

            // Without a type link, the lookup keeps FrameLocator(0, 0) and an unset description,
            // so no tooltip is shown.
            FrameLookupResult lookup = new FrameLookupResult { Frame = new FrameLocator(0, 0) };
            TraceLink.Target.TypeTarget typeTarget = target as TraceLink.Target.TypeTarget;
            if (typeTarget != null)
            {
                TypeInfo type = new TypeInfo(typeTarget.TypeName);
                lookup = controller.core.debugger.FindFrameForType(type);
            }

            ThreadSnapshot snapshot = controller.core.debugger?.ActiveThread?.GetSnapshot();
            // Falls back to the first frame when TryGet finds nothing at the looked-up index.
            DebugFrame frame = snapshot?.GetFrames()?.TryGet(lookup.Frame.GetIndex()) ?? snapshot?.GetFrames()?.FirstOrDefault();
            if (frame != null)
            {
                frame.Select(FrameActivationKind.Default);
            }

            DocumentPresenter presenter = controller.core.activeDocument.GetActive() as DocumentPresenter;
            if (presenter != null && frame != null && !string.IsNullOrEmpty(lookup.Description))
            {
                presenter.ShowDebugTooltip(frame.GetLocation().ZeroBasedLine, lookup.Description);
            }

            controller.toolWindows.GetToolWindow<PortableDebugToolWindowType, object>(PortableDebugToolWindowType.Timeline, VisibilityMode.Hidden, null);
        }

        public RunState State
        {
            get { return state; }
            // StateChanged is raised only on an actual change.
            private set
            {
                if (state == value)
                {
                    return;
                }
                state = value;
                StateChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Idle without an active debugger, Stopped when a trace is loaded, Running otherwise; the
        /// active check comes first, so a loaded trace counts only while the debugger is active.
        /// </summary>
        private void UpdateState()
        {
            if (!controller.core.debugger.IsActive)
            {
                State = RunState.Idle;
                return;
            }
            if (controller.core.debugger.SessionController.HasLoadedTrace)
            {
                State = RunState.Stopped;
                return;
            }
            State = RunState.Running;
        }

        /// <summary>
        /// Enabling starts polling for live sessions, loads events and refreshes live events at
        /// once; disabling stops the timer; setting the same value does nothing.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (value == enabled)
                {
                    return;
                }
                enabled = value;
                UpdatePolling();
                if (value)
                {
                    Session.EnsureEventsLoaded();
                    RefreshLiveEvents();
                }
            }
        }

        /// <summary>
        /// Subscribes to view-model selection and reset, session changes and debugger state, then
        /// computes the initial state.
        /// </summary>
        public TraceTimelineController(MainController controller)
        {
            this.controller = controller;
            viewModel = new TraceViewModel(controller.core.debugger.CurrentLocation);
            Session.SelectedEventChanged += OnSelectedEventChanged;
            this.controller.core.debugger.SessionController.SessionChanged += OnSessionChanged;
            this.controller.core.debugger.StateChanged += OnDebugLifecycleChanged;
            Session.Reset += OnReset;
            UpdateState();
        }

        /// <summary>
        /// The timer is created once, on first need, and reused; it runs only while enabled with a
        /// live session and is stopped otherwise.
        /// </summary>
        private void UpdatePolling()
        {
            if (enabled && Session.Session is ILiveTraceViewingSession)
            {
                if (pollTimer == null)
                {
                    pollTimer = controller.core.ProductVersion.CreateTimer(200d, OnPollTimer);
                }
                pollTimer.Start();
                return;
            }
            pollTimer?.Stop();
        }

        private void RefreshLiveEvents()
        {
            if (Session.Session is ILiveTraceViewingSession)
            {
                Session.RefreshEvents();
            }
        }

        /// <summary>
        /// Polling is re-evaluated and the scope reset before events reload, and events reload only
        /// while enabled.
        /// </summary>
        private void OnReset(object sender, EventArgs e)
        {
            UpdatePolling();
            Session.Scope.Reset();
            if (enabled)
            {
                Session.EnsureEventsLoaded();
            }
        }

        /// <summary>
        /// Selections tagged TraceSession.External are not forwarded to the session controller.
        /// </summary>
        private void OnSelectedEventChanged(object sender, TraceEventArgs e)
        {
            if (e.Session != TraceSession.External)
            {
                controller.core.debugger.SessionController.SetCurrentEvent(e.Event);
            }
        }

        /// <summary>
        /// Attaches the new session. A recorded session also loads its events, selects the initial
        /// event and shows the timeline window. Updated fires and the state is recomputed on every
        /// change.
        /// </summary>
        private void OnSessionChanged(RecordingSession2 recording, ISimplifiedTraceViewingSession session)
        {
            Session.AttachSession(session);
            if (session is IRecordedTraceSession)
            {
                Session.EnsureEventsLoaded();
                Session.HandleSelectionRequest(new SelectionRequest(SeverityLevel.Minor, TraceSession.Initial, null));
                controller.toolWindows.GetToolWindow<PortableDebugToolWindowType, object>(PortableDebugToolWindowType.Timeline, VisibilityMode.Visible, null);
            }
            Updated?.Invoke(this, EventArgs.Empty);
            UpdateState();
        }

        private void OnDebugLifecycleChanged(object sender, DebugLifecycleEventArgs e)
        {
            UpdateState();
        }

        private void OnPollTimer(object sender, EventArgs e)
        {
            RefreshLiveEvents();
        }
    }

    /// <summary>
    /// Document service handed to core: it routes document opening, virtual documents, message
    /// boxes and file dialogs back to the controller and exposes the debugger handler as Pipeline.
    /// </summary>
    private class ShellServices : IDocumentService
    {
        private MainController controller;
        private DebuggerCommandHandler debuggerHandler;

        public ShellServices(MainController controller)
        {
            this.controller = controller;
            debuggerHandler = new DebuggerCommandHandler(controller);
        }

        public void RegisterNamed(Type type, string name)
        {
            controller.Owner.Themes.RegisterType(name, type);
        }

        public void Register(Type type)
        {
            controller.Owner.Icons.RegisterEnumTypes(new Type[] { type });
        }

        public IOpenedDocument OpenDocument3(DocumentPath path, int line = -1, int column = -1, DisassemblyBlock block = null, bool noActivate = false)
        {
            return controller.Open(path, line, column, block, noActivate);
        }

        public void RegisterFactory(DocumentFactoryBase factory)
        {
            controller.RegisterVirtualFactory(factory);
        }

        /// <summary>
        /// Maps document-kind flags to open options: Reload is always set, a missing Activate flag
        /// adds ForceNew, and Quiet adds Activate and Silent. FocusWindow then posts, at background
        /// priority, activation of the window hosting the presenter's control. The view is also
        /// stored in args.Presenter.
        /// </summary>
        public IDockableDocumentView CreateDocument(DocumentChangedEventArgs2 args)
        {
            OpenOptions options = OpenOptions.Reload;
            if ((args.Kind & DocumentKind.Activate) == 0)
            {
                options |= OpenOptions.ForceNew;
            }
            if ((args.Kind & DocumentKind.Quiet) != 0)
            {
                options |= OpenOptions.Activate | OpenOptions.Silent;
            }
            IDockableDocumentView view = controller.OpenDocument2(args.Location, args.Options, options);
            if ((args.Kind & DocumentKind.FocusWindow) != 0)
            {
                DocumentPresenter presenter = view as DocumentPresenter;
                if (presenter != null)
                {
                    controller.core.ProductVersion.Async(new Action(() =>
                    {
                        PortableSimpleControl control = presenter.Control as PortableSimpleControl;
                        if (control != null)
                        {
                            ErrorReporter2.FindWindow(control)?.Activate();
                        }
                    }), DispatchPriority.Background);
                }
            }
            return args.Presenter = view;
        }

        /// <summary>
        /// Starts the executable in the common terminal window at background priority, only if that
        /// window is a smart terminal.
        /// </summary>
        public void ApplyProject(Executable executable)
        {
            SmartTerminalToolWindow.ModelImpl terminal = controller.toolWindows.GetPortableCommonWindow(TerminalMenuCommand.Terminal) as SmartTerminalToolWindow.ModelImpl;
            if (terminal != null)
            {
                controller.Owner.Scheduler.Async(new Action(() => terminal.StartCommand(executable)), DispatchPriority.Background);
            }
        }

        public void ShowBuildMessages(PresentableBuildMessagesSource source, BuildMessage3 message)
        {
            // Opens the Output window, then posts navigation to the message at background
            // priority.
            OutputToolWindow.ModelImpl output = controller.toolWindows.OpenCommonToolWindow(CommonToolWindowType.Output, VisibilityMode.Visible) as OutputToolWindow.ModelImpl;
            if (output != null)
            {
                controller.Owner.Scheduler.Async(new Action(() => output.GoToMessage(message)), DispatchPriority.Background);
            }
        }

        public void ShowCommand(ISearchSession session, IndexSource source)
        {
            if (source != null)
            {
                controller.core.navigator.SetActiveSource(source);
            }
            controller.toolWindows.GetToolWindow<PortableToolWindowType, SymbolResultsToolWindow.ModelImpl>(PortableToolWindowType.SymbolResults, VisibilityMode.Default, null).PresentOperation(session, true);
        }

        public ProjectDocument CreateVirtualDocument(VirtualDocumentRequest request)
        {
            return controller.CreateVirtualDocument(request);
        }

        /// <summary>
        /// Both names show the same yes/no question box.
        /// </summary>
        public bool AskYesNo(string question) => IsOpen(question);

        public bool IsOpen(string question)
        {
            return controller.Owner.Messages.Show(question, CommonMessageBoxImageType.Question);
        }

        /// <summary>
        /// Shows the message in an information box.
        /// </summary>
        public void CloseDocument(string message)
        {
            controller.Owner.Messages.ShowMessage(message, CommonMessageBoxImageType.Info);
        }

        public DocumentPath ResolvePath(string title, string filter, string initialDirectory = null, string fileName = null)
        {
            string selectedPath = controller.Owner.Dialogs.ShowFileDialog(new FileDialogOptions(FileDialogType.Open, title, filter) { InitialDirectory = initialDirectory, FileName = fileName });
            return new DocumentPath(selectedPath, null, null);
        }

        public object Execute(ITraceableModel source, TraceLease selectionHost)
        {
            return new TracedDataSelectionControl(source, selectionHost);
        }

        public IParserSink Pipeline
        {
            get { return debuggerHandler; }
        }
    }

    /// <summary>
    /// Serializable record of a docked document that CreateTab reads back: path, owning project id,
    /// and a temporary flag that makes CreateTab skip the document.
    /// </summary>
    public class DocumentViewDefinition
    {
        public DocumentPath Path;
        public PersistentProjectID OwningProject;
        public bool IsTemporary;
        public string TemporaryFileName;

        public DocumentViewDefinition()
        {
        }

        public DocumentViewDefinition(IProjectDocument document)
        {
            Path = document.FullPath;
            IDocumentContainer container = document.OwningProject as IDocumentContainer;
            if (container != null)
            {
                // The id comes from the container's navigation context; any other container leaves
                // the default id.
                OwningProject = (container.Navigation as ProjectWorkspace.ProjectContext)?.ProjectId ?? default(PersistentProjectID);
            }
            IsTemporary = (document.StateFlags & DocumentStateFlags.Temporary) != 0;
        }
    }

    /// <summary>
    /// Serialized as the VirtualDocument element; CreateTab rebuilds the presenter from the request
    /// and shows Title until the document loads.
    /// </summary>
    public class VirtualDocumentViewDefinition
    {
        public VirtualDocumentRequest Request;
        public string Title;

        public VirtualDocumentViewDefinition()
        {
        }
    }

    /// <summary>
    /// Dockable tab for one virtual document. It owns a child command node and target, creates its
    /// document at once or on the first Control read, marks unsaved state in the tab text, saves
    /// its location when it reaches the Linking stage and disposes its document.
    /// </summary>
    private class VirtualDocumentPresenter : DocumentHostBase, DockableDocument, IDockableTab, ProjectDocument, IActivatable, IFocusAware, IDisposable
    {
        private MainController controller;
        private VirtualDocumentRequest request;
        private IDocument document;
        private bool disposed;
        private readonly CommandTarget commandTarget;
        private string title;
        private string tabText;
        private IToolWindow spot;
        private bool isAlive = true;

        public string LayoutKey
        {
            get { return (document as IPresentableDocument)?.GetLayoutKey(); }
        }

        /// <summary>
        /// The child node is named by the canonical request under virtualDocumentsGroup; if it
        /// shares the core's command scope, the constructor throws.
        /// </summary>
        public VirtualDocumentPresenter(MainController controller, VirtualDocumentRequest request, bool loadNow = false, string title = null)
            : base(ErrorReporter.CreateChild(controller.virtualDocumentsGroup, request.ToCanonicalString()))
        {
            this.controller = controller;
            this.request = request;
            this.title = title;
            if (SystematicNode.GetScope() == controller.core.SystematicNode.GetScope())
            {
                throw new Exception("Virtual documents must create separate command scopes");
            }
            ErrorReporter.RegisterCommandTarget(SystematicNode, commandTarget = new CommandTarget(this), CommandFlags.None);
            if (loadNow)
            {
                // Eager path: errors from document creation propagate out of the constructor.
                AttachDocument(controller.CreateVirtualDocumentObject((DocumentHost)SystematicNode, request));
                return;
            }
            // Lazy path: the tab text shows the given title, or "(Unknown)".
            UpdateTabText();
        }

        /// <summary>
        /// Adopts the document's title and subscribes to its unsaved-state changes and close
        /// requests before refreshing the tab text.
        /// </summary>
        private void AttachDocument(IDocument newDocument)
        {
            document = newDocument;
            title = newDocument.Title;
            document.IsUnsavedChanged += OnUnsavedChanged;
            IPresentableDocument presentable = document as IPresentableDocument;
            if (presentable != null)
            {
                presentable.AddClosingHandler(OnCloseRequested);
            }
            UpdateTabText();
        }

        private void OnCloseRequested()
        {
            Spot?.IsVisible();
        }

        /// <summary>
        /// Events from a document other than the current one are ignored; otherwise the tab text is
        /// updated, CanSave status is raised, and the new tab text is announced.
        /// </summary>
        private void OnUnsavedChanged(IDocument sender, EventArgs e)
        {
            if (sender != document)
            {
                return;
            }
            UpdateTabText();
            commandTarget.RaiseIsUnsavedChanged();
            TabTextChanged?.Invoke(this, TabText);
        }

        /// <summary>
        /// An unsaved document titled "Trace" shows "Trace*".
        /// </summary>
        private void UpdateTabText()
        {
            if (document != null)
            {
                TabText = document.Title + (document.IsUnsaved ? "*" : "");
                return;
            }
            TabText = title ?? "(Unknown)";
        }

        /// <summary>
        /// The first read creates and attaches the document unless the presenter is disposed; the
        /// result is null when creation gives null or after disposal.
        /// </summary>
        public object Control
        {
            get
            {
                if (document == null && !disposed)
                {
                    IDocument created = controller.CreateVirtualDocumentObject((DocumentHost)SystematicNode, request);
                    if (created != null)
                    {
                        AttachDocument(created);
                    }
                }
                return document?.EmbeddedPresenter;
            }
        }

        public object Tooltip
        {
            get { return null; }
        }

        /// <summary>
        /// Non-persistent documents return no definition; otherwise the request and current title
        /// are serialized as a VirtualDocument element.
        /// </summary>
        public XmlElement GetDefinition(LayoutNameRegistry names)
        {
            IPresentableDocument presentable = document as IPresentableDocument;
            if (presentable != null && !presentable.IsPersistent())
            {
                return null;
            }
            return ConfigSerializer.SerializeToElement(new VirtualDocumentViewDefinition { Request = request, Title = document?.Title ?? title }, "VirtualDocument", false);
        }

        public string TabText
        {
            get { return tabText; }
            private set { tabText = value; }
        }

        public Enum Icon
        {
            get { return null; }
        }

        public Enum StatusIcon
        {
            get { return null; }
        }

        public void PopulateContextMenu(ContextMenu menu)
        {
        }

        public event ValueChangedHandler<IDockableTab, string> TabTextChanged;

        public string LongNameForTitle
        {
            get { return document?.Title ?? title; }
        }

        /// <summary>
        /// An unsaved document asks first: cancel keeps the tab open, yes saves and then closes,
        /// and no closes without saving.
        /// </summary>
        public bool CanClose()
        {
            if (document?.IsUnsaved ?? false)
            {
                bool? result = DocumentConfirmationDialog.Run(controller.Owner, DocumentConfirmationDialog.SaveProfile, new NamedItem[] { new NamedItem(document.Title) });
                if (!result.HasValue)
                {
                    return false;
                }
                if (result.GetValueOrDefault())
                {
                    document.Save();
                }
            }
            return true;
        }

        /// <summary>
        /// Without a document, only the Linking stage is handled. Focus changes go to the document,
        /// and pinned or locked actions make this the active document. At Linking, the location is
        /// saved under the layout key, and the presenter leaves the map, is marked not alive and is
        /// disposed.
        /// </summary>
        public void OnDockAction(DockPosition action)
        {
            if (document == null && action.State != LoadStage.Linking)
            {
                return;
            }
            document?.OnFocusStateChanged(DockActionExtensions.ToDockActionKind(action));
            if (action.IsPinnedOrLocked)
            {
                controller.core.activeDocument.SetActive(this, null);
                return;
            }
            if (action.State == LoadStage.Linking)
            {
                string layoutKey = LayoutKey;
                if (layoutKey != null)
                {
                    controller.layoutStore.SetSpecialLocation(layoutKey, Spot.GetLocation(true));
                }
                // Removing the key lets the next CreateVirtualDocument for this request build a
                // fresh presenter.
                controller.virtualDocuments.Remove(request.ToCanonicalString());
                IsAlive = false;
                Dispose();
            }
        }

        public IToolWindow Spot
        {
            get { return spot; }
            set { spot = value; }
        }

        public bool IsAlive
        {
            get { return isAlive; }
            private set { isAlive = value; }
        }

        public IDocument VirtualDocument
        {
            get { return document; }
        }

        /// <summary>
        /// Marks disposed so Control stops recreating the document, detaches the close handler, and
        /// disposes the document when it is disposable.
        /// </summary>
        public override void Dispose()
        {
            disposed = true;
            IPresentableDocument presentable = document as IPresentableDocument;
            if (presentable != null)
            {
                presentable.RemoveClosingHandler(OnCloseRequested);
            }
            (document as IDisposable)?.Dispose();
            document = null;
        }

        public void Start()
        {
            Spot?.TryShow(VisibilityMode.Visible);
        }

        public void Finish()
        {
            Spot?.IsVisible();
        }

        /// <summary>
        /// Only project-based requests can match; the request's project is compared with the id's
        /// path.
        /// </summary>
        public bool BelongsToProject(PersistentProjectID projectId)
        {
            VirtualDocumentRequest.ProjectBased projectRequest = request as VirtualDocumentRequest.ProjectBased;
            if (projectRequest != null && projectRequest.Project == projectId.Path)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Command target on the presenter's own node: Save is enabled only while the document is
        /// unsaved, and RaiseIsUnsavedChanged pushes the new CanSave status.
        /// </summary>
        private class CommandTarget : IDocumentLifecycleCommands, ISystematicCommandTarget, ISystematicCommandTargetWithStatus
        {
            private VirtualDocumentPresenter _Presenter;

            public CommandTarget(VirtualDocumentPresenter presenter)
            {
                _Presenter = presenter;
            }

            public CommandAvailability CanSave
            {
                get
                {
                    if (!(_Presenter.document?.IsUnsaved ?? false))
                    {
                        return CommandAvailability.Disabled;
                    }
                    return CommandAvailability.Enabled;
                }
            }

            public event StatusChangedHandler<ISystematicCommandTargetWithStatus> CommandStatusChanged;

            public void RaiseIsUnsavedChanged()
            {
                CommandStatusChanged?.Invoke(this, "CanSave", CanSave);
            }

            public void Close(CommandContext2 context)
            {
                _Presenter.Spot?.IsVisible();
            }

            public void Save(CommandContext2 context)
            {
                _Presenter.document?.Save();
            }
        }
    }

    /// <summary>
    /// Returned by Open. GetSegment works only when the view is a DocumentPresenter whose project
    /// reference is a document session, and otherwise returns null. RefreshSessionText needs only a
    /// DocumentPresenter and otherwise does nothing.
    /// </summary>
    private class DocumentAdapter : IOpenedDocument, IOpenedDocumentSegments
    {
        private IDockableDocumentView view;

        public DocumentAdapter(IDockableDocumentView view)
        {
            this.view = view;
        }

        public SessionSegment GetSegment(int index)
        {
            return ((view as DocumentPresenter)?.ProjectReference as IDocumentSession)?.GetSegment(index);
        }

        public void RefreshSessionText()
        {
            (view as DocumentPresenter)?.UpdateSessionText();
        }
    }

    /// <summary>
    /// IsNew tells OpenDocument2 to add the presenter to the dock instead of showing an existing
    /// one again.
    /// </summary>
    public struct DocumentOpenResult
    {
        public readonly IDockableDocumentView Presenter;
        public readonly bool IsNew;

        public DocumentOpenResult(IDockableDocumentView presenter, bool isNew)
        {
            Presenter = presenter;
            IsNew = isNew;
        }
    }

    /// <summary>
    /// Edit policy that allows every change; RunTerminalCommand uses it to overwrite terminal
    /// command documents.
    /// </summary>
    private class AlwaysAllowPolicy : IChangePolicy, ChangeSource
    {
        public bool IsAllowed
        {
            get { return true; }
        }
    }

    /// <summary>
    /// Entry for a project whose operation host reports IsComplete; it is named by the output
    /// label, which can be null, and saving it calls Finish.
    /// </summary>
    private class ProjectUnsavedEntry : UnsavedEntry
    {
        private IOperationHost operationHost;

        public ProjectUnsavedEntry(IOperationHost operationHost) : base(operationHost.Output?.Label)
        {
            this.operationHost = operationHost;
        }

        public override void Save()
        {
            operationHost.Finish();
        }
    }
}
