/*
 * Ties the AI editing plugin into the IDE as a document host. The constructor builds the settings
 * stores, the model catalog, the document router and the file provider. It also subscribes to
 * workspace and debugger events and registers menu command targets. The engine keeps at most one
 * active session in ActiveSession. Editing entry points go through BeginEditingSession and
 * CreateEditSession, which resume, reset or confirm the previous session before creating a new
 * one. BuildMergeTargets turns scopes into uniquely named per-document sources for a merge, and
 * licence bit masks gate optional features.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravidor.Core.BinaryFiles;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Services;
using Dravidor.ObjectSystem;
using ObroVex.Debugger;
using ObroVex.Engine;
using ObroVex.GUI.CodeAnnotations;
using ObroVex.GUI.DialogWindows;
using ObroVex.GUI.ToolWindows;
using ObroVex.Session;
using ObroVex.Settings;
using ObroVex.Templates;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;

/// <summary>
/// The top level object holding together the AI editing plugin
/// </summary>
public class AIEditingEngine : DocumentHostBase
{
    /// <summary>
    /// Saved sessions use this extension, so SessionFileFilter below expands to "AI Session
    /// Files|*.ais".
    /// </summary>
    public const string SessionFileExtension = ".ais";

    public const string SessionFileFilter = "AI Session Files|*" + SessionFileExtension;

    /// <summary>
    /// The catalog is built from FileProvider and the IDE's app data folder. It is also given the
    /// evaluation driver when a LicenseEngine is present.
    /// </summary>
    public readonly AIModelCatalog Annotations;

    /// <summary>
    /// These templates are read from PromptTemplatesFolder as ".prompt" files and keyed by Name.
    /// GetPromptTemplate looks them up by a request's TemplateID.
    /// </summary>
    public readonly SettingsStore<string, AdvancedPromptTemplate> AdvancedPromptTemplates;

    /// <summary>
    /// These strategies live in the same PromptTemplates folder but use ".merge" files, and the
    /// constructor passes false where the prompt store gets true.
    /// </summary>
    public readonly SettingsStore<string, EditMergingStrategy> MergingStrategyTemplates;

    public readonly EngineFileProvider FileProvider;

    public readonly IWorkspaceContext IdeHost;

    public readonly CommandLineOptions CommandLineOptions;

    public readonly PreferencesSaver ProjectInfoProvider;

    /// <summary>
    /// This folder is StorageFolder plus "PromptTemplates". ReadPromptTemplateText reads
    /// "&lt;name&gt;.txt" files from it.
    /// </summary>
    public readonly string PromptTemplatesFolder;

    public readonly ChatController DebugRequestHandler;

    public readonly PreferenceStore<AIEditingSettings> EditingSettings;

    public readonly IWorkspaceServices WorkspaceServices;

    public readonly string StorageFolder;

    internal readonly AISessionHistoryStore SessionHistory;

    public const string ModelEvaluationFeatureId = "com.dravidor.model-evaluation";

    public const string EvaluationModelsLabel = "(Evaluation models)";

    /// <summary>
    /// The controller is created only when the Visible flag is clear, and it is disposed together
    /// with the engine.
    /// </summary>
    private AnnotationsToggleController _AnnotationsController;

    public readonly AISheetCollection ModelStorage;

    /// <summary>
    /// This folder is recomputed on every WorkspaceChanged event, and it becomes default when the
    /// workspace has no root path.
    /// </summary>
    private AISheetCollection _UserDataFolder;

    public readonly AiDocumentFactory DocumentRouter;

    /// <summary>
    /// The flags are captured at construction. The Pinned bit makes ShowGuidelines and
    /// ShowTechniques use snippet dialogs instead of documents.
    /// </summary>
    private readonly ViewFlags _Flags;

    public const string AppFolderName = "DravidorAI";

    /// <summary>
    /// OnDebugLifecycleEvent reads this backing field directly, and only the ActiveSession setter
    /// raises ActiveSessionChanged.
    /// </summary>
    private RequestViewModel _ActiveSession;

    /// <summary>
    /// The driver is non-null only when the licensing engine is a LicenseEngine, and Dispose
    /// releases it.
    /// </summary>
    private EvaluationModelServiceDriver _EvaluationDriver;

    public const string ProductNamespace = "dravidor.ai";

    internal AugmentationRegistry AugmentationRegistry => WorkspaceServices.AugmentationRegistry;

    public AISheetCollection UserDataFolder
    {
        get => _UserDataFolder;
        private set => _UserDataFolder = value;
    }

    public UiDispatcher Services => IdeHost.Cache.ProductVersion;

    public void ShowModelProviderDialog()
    {
        AIModelListDialog.Run(this);
    }

    /// <summary>
    /// In pinned mode a snippet dialog is shown. Otherwise the "AI Guidelines" virtual document is
    /// opened and its guideline tree selects the requested page. If the document or its node is not
    /// of the expected type, the null-conditional chain selects nothing.
    /// </summary>
    public void ShowGuidelines(EnabledToggle selectPage = null)
    {
        if ((_Flags & ViewFlags.Pinned) != 0)
        {
            DocumentRouter.ShowSnippetDialog(PendingFeature.Guidelines);
            return;
        }

        ProjectDocument doc = OpenDocument("AI Guidelines");
        (DocumentRouter.GetSnippetNode(doc?.VirtualDocument) as GuidelineTree)?.SelectLeaf(selectPage);
    }

    /// <summary>
    /// Same flow as ShowGuidelines, but for the "AI Techniques" document, and the page is selected
    /// by tag in the technique tree.
    /// </summary>
    public void ShowTechniques(TechniqueHolder selectPage = null)
    {
        if ((_Flags & ViewFlags.Pinned) != 0)
        {
            DocumentRouter.ShowSnippetDialog(PendingFeature.Techniques);
            return;
        }

        ProjectDocument doc = OpenDocument("AI Techniques");
        (DocumentRouter.GetSnippetNode(doc?.VirtualDocument) as TechniqueTreeViewModel)?.SelectByTag(selectPage);
    }

    /// <summary>
    /// Creates the global virtual document identified by the router's factory ID and the given id.
    /// The id string, for example "AI Techniques", selects which editor the router supplies.
    /// </summary>
    private ProjectDocument OpenDocument(string id)
    {
        return IdeHost.CreateVirtualDocument(new VirtualDocumentRequest.Global(DocumentRouter.FactoryID, id));
    }

    /// <summary>
    /// Fields are assigned before the objects that read them: StorageFolder before
    /// PromptTemplatesFolder, the prompt folder before the stores, and FileProvider before the
    /// catalog.
    /// </summary>
    public AIEditingEngine(SystematicScope scope, IWorkspaceContext ideHost, CommandLineOptions commandLineOptions, string storageFolder, IWorkspaceServices workspaceServices, ViewFlags flags = ViewFlags.None) : base(scope)
    {
        WorkspaceServices = workspaceServices;
        StorageFolder = storageFolder;
        IdeHost = ideHost;
        workspaceServices.WorkspaceChanged += OnWorkspaceChanged;
        if (ideHost.Cache.DebugSession is DebugSessionManager debugger)
            debugger.StateChanged += OnDebugLifecycleEvent;
        DocumentRouter = new AiDocumentFactory(this);
        CommandLineOptions = commandLineOptions;
        DebugRequestHandler = new ChatController(this);
        EditingSettings = ideHost.Cache.SettingsFile.GetPreferences<AIEditingSettings>();
        ProjectInfoProvider = new PreferencesSaver(ideHost.Cache.PreferencesFile);
        PromptTemplatesFolder = Path.Combine(StorageFolder, "PromptTemplates");
        AdvancedPromptTemplates = new SettingsStore<string, AdvancedPromptTemplate>(PromptTemplatesFolder, ".prompt", t => t.Name, null, true);
        MergingStrategyTemplates = new SettingsStore<string, EditMergingStrategy>(Path.Combine(StorageFolder, "PromptTemplates"), ".merge", s => s.Name, null, false);
        FileProvider = new EngineFileProvider(this);
        Annotations = new AIModelCatalog(FileProvider, ideHost.Cache.AppDataFolder);
        SessionHistory = new AISessionHistoryStore(ideHost);

        // Command targets are registered only when the base class provides a systematic node.
        var node = SystematicNode;
        if (node != null)
            ErrorReporter.RegisterCommandTarget(node, new CommandTarget(this), default(CommandFlags));

        // A null options object makes the comparison with true fail, so test commands stay hidden.
        if (commandLineOptions?.HasSwitch("/showtestcommands") == true)
        {
            var testNode = SystematicNode;
            if (testNode != null)
                ErrorReporter.RegisterCommandTarget(testNode, new TestCommandTarget(this), default(CommandFlags));
        }

        // Only a LicenseEngine gets an evaluation driver registered with the model catalog.
        if (IdeHost.Cache.Services?.LicensingEngine is LicenseEngine license)
        {
            _EvaluationDriver = new EvaluationModelServiceDriver(license);
            Annotations.RegisterDriver(_EvaluationDriver);
        }

        if ((flags & ViewFlags.Visible) == 0)
            _AnnotationsController = new AnnotationsToggleController(this);

        _Flags = flags;
        // The scope popup factory is registered only when the workspace exposes an annotation
        // factory registry.
        workspaceServices.AnnotationFactories?.Register(new ScopePopupFactory());
        ModelStorage = new AISheetCollection(ideHost.Cache.AppDataFolder);
    }

    /// <summary>
    /// The two event kinds are checked independently. DebugStopped resets a debugging session.
    /// DebugStoppedEvent opens the advanced linear session window when the first SessionTargetBase
    /// service reports non-empty text.
    /// </summary>
    private void OnDebugLifecycleEvent(object sender, DebugLifecycleEventArgs e)
    {
        if (e is DebugLifecycleEventArgs.DebugStopped)
        {
            // Only sessions of the Debugging kind are reset here, so ordinary editing sessions
            // outlive the debugger.
            if (_ActiveSession is AiEditSession2 session && session.sessionKind == SavedAISession.SavedAISessionKind.Debugging)
            {
                session.Reset();
            }
        }

        if (e is DebugLifecycleEventArgs.DebugStoppedEvent)
        {
            string target = IdeHost.Cache.DebugSession?.GetServices()?.OfType<SessionTargetBase>().FirstOrDefault()?.ReportText;
            if (!string.IsNullOrEmpty(target))
                OpenAdvancedLinearSessionWindow();
        }
    }

    /// <summary>
    /// The file name is the template name plus ".txt". Any error from File.ReadAllText, such as a
    /// missing file, reaches the caller.
    /// </summary>
    public string ReadPromptTemplateText(string name) => File.ReadAllText(Path.Combine(PromptTemplatesFolder, name + ".txt"));

    /// <summary>
    /// The per-workspace folder is the root plus AppFolderName, so a root of /work/app gives
    /// /work/app/DravidorAI. The technique index is invalidated afterwards so the router does not
    /// keep entries from the previous workspace.
    /// </summary>
    private void OnWorkspaceChanged(object sender, EventArgs e)
    {
        string root = IdeHost.Cache.Workspace.GetLocation().RootPath;

        if (root == null)
            UserDataFolder = default;
        else
            UserDataFolder = new AISheetCollection(Path.Combine(root, AppFolderName));

        DocumentRouter.InvalidateTechniqueIndex();
    }

    /// <summary>
    /// The base host is disposed first, then the optional driver and annotations controller, both
    /// of which may be null.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        _EvaluationDriver?.Dispose();
        _AnnotationsController?.Dispose();
    }

    /// <summary>
    /// This event is raised on every ActiveSession assignment, including assignments of null.
    /// </summary>
    public event EventHandler ActiveSessionChanged;

    internal RequestViewModel ActiveSession
    {
        get => _ActiveSession;
        set
        {
            _ActiveSession = value;
            ActiveSessionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Returns the chat panel only when the active session is an AiEditSession2, and null
    /// otherwise.
    /// </summary>
    public AiEditSession ActiveSessionContext => (ActiveSession as AiEditSession2)?.ChatPanel;

    public LanguageOption[] GetKnownLanguages() => WorkspaceServices.GetKnownProgrammingLanguages();

    /// <summary>
    /// An existing session is first offered the new context. If it resumes, its panel is reused. If
    /// it does not resume and its State is 0, it is reset and cleared. Otherwise the user is asked
    /// to confirm or revert its edits.
    /// </summary>
    private AiEditSession CreateEditSession(StructuredEditingContext context)
    {
        if (ActiveSession is AiEditSession2 existing)
        {
            if (existing.TryResumeSession(context, true))
            {
                existing.RefreshLastRequest();
                return existing.ChatPanel;
            }

            if (existing.State == 0)
            {
                existing.Reset();
                ActiveSession = null;
            }
            else
            {
                // The count of modified files goes into the prompt, so three files yield a
                // question about three files with unconfirmed edits.
                var count = existing.ModifiedFiles.Length;
                string message = $"The previous editing session has {Pluralizer.Pluralize(count, "file", default(Pluralizer.CountFormat))} with unconfirmed AI edits. Would you like to confirm them?";
                existing.ConfirmAcceptOrRevert(message);
            }
        }

        // Reached when confirming or reverting did not clear the session, for example through
        // ClearActiveSession. A second session is refused.
        if (ActiveSession != null)
            throw new Exception("Another AI editing session is already active");

        // Only an error-fixing context that asks for filtering and has a selected error set shows
        // the filter dialog. A null dialog result aborts with OperationCanceledException.
        if (context.Options is ConfigurationState.ErrorFixingContext src && src.AskToFilterErrors)
        {
            ActionableErrorSet errors = src.SelectedErrorSet;
            if (errors != null)
                src.SelectedErrorSet = ErrorSourceFilterDialog.Run(IdeHost.Owner, errors, context.Path) ?? throw new OperationCanceledException();
        }

        // Assigning the new session raises ActiveSessionChanged before its panel is returned.
        var session = new AiEditSession2(this, context);
        ActiveSession = session;
        return session.ChatPanel;
    }

    /// <summary>
    /// Returns the advanced linear session tool window model, creating the window if it does not
    /// exist yet.
    /// </summary>
    public AdvancedLinearSessionWindow.ModelImpl OpenAdvancedLinearSessionWindow() => (AdvancedLinearSessionWindow.ModelImpl)IdeHost.GetOrCreate(AIToolWindowType.AdvancedLinearSession, FeatureFlags.Enabled);

    /// <summary>
    /// Clears only when the given session is still the active one, so a session that ends after
    /// being replaced leaves its successor in place.
    /// </summary>
    internal void ClearActiveSession(AiEditSession2 session)
    {
        if (ActiveSession == session)
            ActiveSession = null;
    }

    /// <summary>
    /// Forwards to the active session's OnStateChanged, and does nothing when no session is active.
    /// </summary>
    internal void AbortActiveSession() => ActiveSession?.OnStateChanged();

    public Stream CreateStream(HttpRequest request, CancellationRegistration registration) => IdeHost.Services.OpenStream(request, registration);

    /// <summary>
    /// Every bit of the feature must be set in the licence mask. With feature 0b0110 and available
    /// 0b0100, the AND gives 0b0100, so the purchase dialog is shown and the licence is read again.
    /// </summary>
    public void RequireFeature(ExtraFlags feature, string featureName)
    {
        if (IdeHost.Cache.Services?.LicensingEngine is LicenseEngine license)
        {
            LicenseInfo info = license.en71(false);
            // Missing licence info counts as an empty mask, so no bits are available.
            uint available = info == null ? 0 : (uint)info.w742;
            if ((available & (uint)feature) != (uint)feature)
            {
                var wnd = new FeatureDialog.ModelImpl(featureName, IdeHost.Owner.AppName, license);
                IdeHost.Owner.ShowModel<bool>(wnd);
                info = license.en71(false);
                available = info == null ? 0 : (uint)info.w742;
            }

            // If the bits are still missing after the dialog, OperationCanceledException ends the
            // caller's action as a cancellation.
            if ((available & (uint)feature) != (uint)feature)
                throw new OperationCanceledException();
        }
        else if (!(IdeHost.Cache.Services?.LicensingEngine is kut))
            throw new Exception("Internal error LME35994");
    }

    /// <summary>
    /// Whether the licence grants every bit of the feature, without asking the user (no purchase
    /// dialog). Missing licence info counts as no features; an IDE without licensing (kut) has all.
    /// </summary>
    public bool IsFeatureAvailable(ExtraFlags feature)
    {
        if (IdeHost.Cache.Services?.LicensingEngine is LicenseEngine license)
        {
            LicenseInfo info = license.en71(false);
            uint available = info == null ? 0 : (uint)info.w742;
            return (available & (uint)feature) == (uint)feature;
        }
        return IdeHost.Cache.Services?.LicensingEngine is kut;
    }

    /// <summary>
    /// With keepExistingSessions, an AiEditSession2 already in place is activated and returned
    /// without the resume and confirm logic in CreateEditSession.
    /// </summary>
    public AiEditSession BeginEditingSession(StructuredEditingContext ctx, bool keepExistingSessions = false)
    {
        if (keepExistingSessions)
        {
            if (ActiveSession is AiEditSession2 existingSession)
            {
                existingSession.ChatPanel.EnsureSessionActive();
                return existingSession.ChatPanel;
            }
        }
        // A null context is replaced by a default one from the workspace services.
        if (ctx == null)
            ctx = WorkspaceServices.CreateStructuredEditingContext(null, null);

        var sess = CreateEditSession(ctx);
        sess.EnsureSessionActive();
        return sess;
    }

    public void EndActiveSession() => ActiveSession?.Reset();

    /// <summary>
    /// The tutorial's details file is resolved against the workspace root, and the root is also
    /// passed to SavedAISession.Load. The session must contain at least one step, because First
    /// throws on an empty sequence.
    /// </summary>
    public void LoadTutorialSession(TutorialSummary tutorial, StructuredEditingContext ctx)
    {
        var folder = IdeHost.Cache.Workspace.GetLocation().RootPath;

        var detailsPath = Path.Combine(folder, tutorial.DetailsFile);
        if (!File.Exists(detailsPath))
            throw new FileNotFoundException("Missing " + detailsPath);
        var session = SavedAISession.Load(detailsPath, folder);

        var stepFile = session.Steps.First().OriginalRequest.PrimaryFile;

        // The first step's primary file is opened before the session is loaded into a fresh
        // editing session.
        IdeHost.Open(stepFile, -1, -1, null, false);
        BeginEditingSession(ctx, false).LoadSession(session);
    }

    /// <summary>
    /// Chooses the document that the file's scopes reference most, for use in its snapshot. Default
    /// is returned when a reference points at the file itself, a scope covers the entire file, or
    /// non-reference scopes are mixed in. References to A, A and B give A.
    /// </summary>
    private static DocumentPath FindReferencingDocument(DocumentPath file, IEnumerable<PersistentScope> scopes)
    {
        bool hasOtherScopes = false;
        Dictionary<DocumentPath, int> projectValue = new Dictionary<DocumentPath, int>();

        foreach (var scope in scopes)
        {
            if (scope.Origin is PersistentScopeOrigin.DeterministicReference det)
            {
                if (det.PrimaryDocument == file)
                    return default;
                // Counts how many scopes reference each primary document.
                projectValue[det.PrimaryDocument] = projectValue.GetOrDefault(det.PrimaryDocument) + 1;
            }
            else if (scope.IsEntireFile)
                return default;
            else
                hasOtherScopes = true;
        }
        if (projectValue.Count > 0 && !hasOtherScopes)
            return projectValue.OrderByDescending(x => x.Value).FirstOrDefault().Key;

        return default;
    }

    /// <summary>
    /// Builds one OutlineSourceFile per document group. Each carries a unique display name,
    /// whole-file and writable flags, and the latest step. Additional files not covered by any
    /// group are appended afterwards. Invalid paths are dropped.
    /// </summary>
    internal OutlineSourceFile[] BuildMergeTargets(
        IEnumerable<PersistentScope> scopes,
        CodeMergingStrategy strategy,
        IEnumerable<DocumentPath> additionalFiles,
        Dictionary<DocumentPath, int> stepOverrides = null,
        DocumentRegistry displayNames = null)
    {
        var result = new List<OutlineSourceFile>();
        scopes = scopes.Where(x => x.FilePath.IsValid);
        // Only a Simple strategy with SeparateFullAndBriefEntities splits groups by the read-only
        // flag.
        bool separateFullAndBriefModel = (strategy as CodeMergingStrategy.Simple)?.SeparateFullAndBriefEntities == true;
        // With the split enabled, a file that has both read-only and writable scopes forms two
        // groups. Without it, each file forms one group.
        var grp = scopes.GroupBy(x => new ScopeKey(x), new ScopeKeyComparer(separateFullAndBriefModel));

        // Real file names are collected first so a generated suffix cannot collide with a file
        // that appears later in the loop.
        var existingNames = grp.Select(x => x.Key.Document.FileName).ToHashSet2(StringComparer.OrdinalIgnoreCase);

        var addedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var additionalFileSet =
            additionalFiles.EnsureNotNull().ToHashSet2(null);

        foreach (var build in grp)
        {
            // Both diff strategies make every group writable. Otherwise a group is writable when
            // any of its scopes is not read-only.
            bool writable = strategy is CodeMergingStrategy.FallbackDiff || strategy is CodeMergingStrategy.InteractiveDiff ||
                            build.Any(x => !x.IsReadOnly);
            // A name from the registry wins. Otherwise the file name is used, with " (additional
            // context)" added only to read-only groups when groups are split.
            string name = displayNames?.GetDisplayName(build.Key.Document) ?? (build.Key.Document.FileName + ((writable || !separateFullAndBriefModel) ? "" : " (additional context)"));
            // Two util.cpp files from different folders lead to tries of "util_2.cpp",
            // "util_3.cpp" and so on, until a name is free in both sets. Names are compared
            // case-insensitively.
            if (addedNames.Contains(name))
            {
                for (int i = 2;; i++)
                {
                    string newName = NameSanitizer.GetPathWithoutExtension(name) + string.Format("_{0}", i) + NameSanitizer.GetExtension(name);
                    if (!existingNames.Contains(newName) && !addedNames.Contains(newName))
                    {
                        name = newName;
                        break;
                    }
                }
            }
            addedNames.Add(name);
            // A group covers the whole file if any scope is an entire-file scope or the file is
            // also listed as an additional file. Removing it from the set stops it being appended
            // again below.
            bool wholeFile = build.Any(x => x.IsEntireFile);
            if (additionalFileSet.Contains(build.Key.Document))
            {
                wholeFile = true;
                additionalFileSet.Remove(build.Key.Document);
            }

            // The group's step is the largest AddedAtStep or EditedAtStep, raised by any override.
            // Scopes with (1,3) and (2,0) give 3, and an override of 5 lifts it to 5.
            int maxStep = build.Max(x => Math.Max(x.AddedAtStep, x.EditedAtStep));
            if (stepOverrides != null && stepOverrides.TryGetValue(build.Key.Document, out var count))
                maxStep = Math.Max(maxStep, count);
            DocumentPath pd = FindReferencingDocument(build.Key.Document, build);
            var snap = WorkspaceServices.ProvideFileSnapshot(build.Key.Document, wholeFile, pd);
            result.Add(new OutlineSourceFile(name, build.Key.Document, snap, wholeFile, writable, maxStep));
        }

        // The remaining additional files are sent whole and writable at step 0, under their plain
        // file names.
        foreach (var additional in additionalFileSet)
        {
            if (additional.IsValid)
            {
                var snap = WorkspaceServices.ProvideFileSnapshot(additional, true, default);
                result.Add(new OutlineSourceFile(additional.FileName, additional, snap, true, true, 0));
            }
        }
        // Reached when there are no valid scopes and no valid additional files.
        if (result.Count == 0)
            throw new Exception("Cannot perform a scoped edit without any code");
        return result.ToArray();
    }

    /// <summary>
    /// Throws when the template ID is unknown or the stored entry yields no value.
    /// </summary>
    public AdvancedPromptTemplate GetPromptTemplate(ScopedAIEditingRequest so) => AdvancedPromptTemplates.FindByKey(so.TemplateID)?.GetValue() ?? throw new Exception("Unknown prompt template: " + so.TemplateID);

    public IEditButtonModel CreateEditButtonModel(DocumentPath file) => new AIEditButton.ModelImpl(this, file);

    public event EventHandler StateChanged;

    internal void RaiseStateChanged()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A NewSession request is refused while a session is active. Otherwise its primary offset is
    /// converted to a line and column, the file is opened there, and a default session begins.
    /// AddScopesToSession requires a linear session and passes the new locations to it for
    /// analysis. Other request types return "OK" without doing anything.
    /// </summary>
    public string HandleRemoteRequest(string requestText)
    {
        var request = ConfigSerializer.LoadFromString<RemoteScopeRequest>(requestText, new Type[0]);
        if (request is RemoteScopeRequest.NewSession newSession)
        {
            if (ActiveSession != null)
                throw new Exception("AI editing is already active");

            var contents = new FileContents(File.ReadAllBytes(newSession.PrimaryScope.FilePath));
            // A single zero-length range at the offset, so only its start position is converted.
            var offsets = new List<FileContents.TextPair<int, int>>(1) { new FileContents.TextPair<int, int>(newSession.PrimaryScope.Offset, 0) };
            SourceCoordinates position = contents.ConvertOffsetRangesToCoordinates<int>(offsets, default(MatchMode), null)[0].Item1.Span;
            IdeHost.Open(new DocumentPath(newSession.PrimaryScope.FilePath, null, null), position.Line, position.CharOffset, null, false);
            BeginEditingSession(null, false);
        }
        else if (request is RemoteScopeRequest.AddScopesToSession addScopes)
        {
            var session = ActiveSession as AiEditSession2 ?? throw new Exception("Linear editing session is not active");

            // Scopes are grouped by path, giving one SymbolLocation per file that holds all of
            // that file's offsets.
            var locations = new SymbolLookup2.LocationSet
            {
                Locations = addScopes.Scopes
                    .GroupBy(s => s.FilePath)
                    .ArraySelect(g => new SymbolLookup2.LocationSet.SymbolLocation(new DocumentPath(g.Key, null, null), g.ArraySelect(s => s.Offset), null))
            };
            session.ChatPanel.RequestContext.RequestAnalysis(locations);
        }
        return "OK";
    }

    /// <summary>
    /// The argument is ignored, and "yes" is returned only for an AiEditSession2.
    /// </summary>
    public string IsEditingActive(string argument)
    {
        if (ActiveSession is AiEditSession2)
            return "yes";
        return "no";
    }

    /// <summary>
    /// Each known capability string adds its group of tools, unknown strings add nothing, and a
    /// null array counts as empty. LoadEntireFile is added whenever a debug session is active,
    /// whatever capabilities are given.
    /// </summary>
    internal ToolRouter<IDEControlCallContext> BuildControlRouter(string[] capabilities, MessageSeverity2 severity)
    {
        var router = new ToolRouterFactory().CreateBuilder<IDEControlCallContext>();
        foreach (string capability in capabilities ?? new string[0])
        {
            if (capability == "debugger:run")
            {
                router.AddTool<DebugToolCatalog.AddBreakpoint>(x => new DebugToolCatalog.AddBreakpoint(x));
                router.AddTool<DebugToolCatalog.RemoveBreakpoint>(x => new DebugToolCatalog.RemoveBreakpoint(x));
                router.AddTool<DebugToolCatalog.QueryThreads>(x => new DebugToolCatalog.QueryThreads(x));
                router.AddTool<ResumeCommand>(x => new ResumeCommand(x));
                router.AddTool<RestartTargetCommand>(x => new RestartTargetCommand(x));
                router.AddTool<AskUserActionTool>(x => new AskUserActionTool(x));
                router.AddTool<ReportCriticalErrorTool>(x => new ReportCriticalErrorTool(x));
            }
            if (capability == "debugger:context")
            {
                router.AddTool<DebugToolCatalog.QueryStackFrames>(x => new DebugToolCatalog.QueryStackFrames(x));
            }
            if (capability == "debugger:batch")
            {
                router.AddTool<ExecuteBatchRequest>(x => new ExecuteBatchRequest(x));
            }
            // This starts an else-if chain, but each capability equals at most one of its strings,
            // so every string still reaches its own block.
            if (capability == "debugger:data")
            {
                router.AddTool<DebugToolCatalog.EvaluateExpression>(x => new DebugToolCatalog.EvaluateExpression(x));
                router.AddTool<DebugToolCatalog.GetExpressionChildren>(x => new DebugToolCatalog.GetExpressionChildren(x));
                router.AddTool<DebugToolCatalog.ReadRawMemory>(x => new DebugToolCatalog.ReadRawMemory(x));
            }
            else if (capability == "symbols:lookup")
            {
                router.AddTool<SymbolLookupTools.LookupSymbolFromCode>(x => new SymbolLookupTools.LookupSymbolFromCode(x));
                // The function loader is left out when the severity is Error.
                if (severity != MessageSeverity2.Error)
                    router.AddTool<SymbolLookupTools.LoadFunctionForLocation>(x => new SymbolLookupTools.LoadFunctionForLocation(x));
            }
            else if (capability == "edit:start")
            {
                router.AddTool<RequestCodeEdit>(x => new RequestCodeEdit(x));
            }
        }

        if (IdeHost.Cache.DebugSession is IDebugSessionController debugger && debugger.IsActive)
            router.AddTool<SymbolLookupTools.LoadEntireFile>(x => new SymbolLookupTools.LoadEntireFile(x));

        return router.Build();
    }

    /// <summary>
    /// The comparison is exact and case-sensitive.
    /// </summary>
    public static bool IsDebugRequest(string requestType)
    {
        if (requestType == "debugrequest")
            return true;
        return false;
    }

    public static readonly PortableValueFormattingOptions DebugValueFormatting = new PortableValueFormattingOptions(10, 16, null, false);

    /// <summary>
    /// Hands chat clients the engine's stream opening, which goes through the IDE host services.
    /// </summary>
    public class EngineFileProvider : ChatClientContext
    {
        private AIEditingEngine _Engine;

        public EngineFileProvider(AIEditingEngine engine)
        {
            _Engine = engine;
        }

        /// <summary>
        /// Streams opened through the returned source pass the task context where CreateStream
        /// expects its cancellation registration.
        /// </summary>
        internal IDocumentSource CreateContextProvider(TaskContext context) => new ContextStreamProvider(this, context);

        public Stream OpenStream(HttpRequest request, CancellationRegistration registration) => _Engine.CreateStream(request, registration);

        private class ContextStreamProvider : IDocumentSource
        {
            private EngineFileProvider _Provider;
            private readonly TaskContext _Context;

            public ContextStreamProvider(EngineFileProvider provider, TaskContext context)
            {
                _Provider = provider;
                _Context = context;
            }

            public TaskContext Owner => _Context;

            public void Write(string text, int value)
            {
            }

            public Stream Open(HttpRequest request) => _Provider._Engine.CreateStream(request, Owner);
        }
    }

    /// <summary>
    /// Commands under the "_AI" menu, each delegating to the engine.
    /// </summary>
    [CommandGroup("AI", MenuName = "_AI")]
    public class CommandTarget : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
    {
        private AIEditingEngine _Engine;

        public CommandTarget(AIEditingEngine engine)
        {
            _Engine = engine;
        }

        /// <summary>
        /// Keeps any existing session rather than starting a new one, and is offered only while the
        /// debugger is active.
        /// </summary>
        [VisibleCommand("/_Debug/Debug with AI...", ToolbarItemPath = "Debug with AI", GlobalConditionMask = CommandConditionMask.DebuggerActive)]
        public void DebugWithAI(CommandContext2 context)
        {
            _Engine.BeginEditingSession(null, true);
        }

        [VisibleCommand("Manage AI Models...")]
        public void ManageModelProviders(CommandContext2 context)
        {
            _Engine.ShowModelProviderDialog();
        }

        [VisibleCommand("Manage Guidelines...")]
        public void ManageGuidelines(CommandContext2 context)
        {
            _Engine.ShowGuidelines(null);
        }

        [VisibleCommand("Manage Techniques...")]
        public void ManageTechniques(CommandContext2 context)
        {
            _Engine.OpenDocument("AI Techniques");
        }

        [VisibleCommand("Manage Quick Edit Templates...")]
        public void ManageQuickEditTechniques(CommandContext2 context)
        {
            _Engine.OpenDocument("QuickEdit Templates");
        }

        public void ShowToolWindow(CommandContext2 context, AIToolWindowType type)
        {
            _Engine.IdeHost.GetOrCreate(type, FeatureFlags.Enabled);
        }

        [VisibleCommand("/_Tools/Edit Build Message Regexes...")]
        public void EditBuildMessageRegexes(CommandContext2 context)
        {
            // The document id embeds the current message-regex host path after
            // "BuildMessageRegexes:".
            _Engine.OpenDocument("BuildMessageRegexes:" + _Engine.WorkspaceServices.CurrentMessageRegexesHostPath);
        }

        /// <summary>
        /// Exports only when the active session is an AiEditSession2, and does nothing otherwise.
        /// CanExportEdits reports Enabled in every state.
        /// </summary>
        [VisibleCommand("/_File/Export Edits to a Tutorial...", CommandStatusPropertyName = "CanExportEdits")]
        public void ExportEditsToTutorial(CommandContext2 context)
        {
            (_Engine.ActiveSession as AiEditSession2)?.ExportTutorial();
        }

        public CommandAvailability CanExportEdits => CommandAvailability.Enabled;
    }

    /// <summary>
    /// These test commands are registered only when /showtestcommands is on the command line.
    /// </summary>
    [CommandGroup("AI Tests", MenuName = "_AI")]
    public class TestCommandTarget : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
    {
        private AIEditingEngine _Engine;

        public TestCommandTarget(AIEditingEngine engine)
        {
            _Engine = engine;
        }

        /// <summary>
        /// If the user cancels the file dialog, the method returns. Otherwise the parsed request is
        /// applied through a new IDE controller with a fresh document registry.
        /// </summary>
        [VisibleCommand("Replay Batch Debug Request...", GlobalConditionMask = CommandConditionMask.DebuggerActive)]
        public void ReplayBatchDebugRequest(CommandContext2 context)
        {
            var options = new FileDialogOptions(default(FileDialogType), "Select Batch Debug Request", "JSON Files|*.json");
            string path = _Engine.IdeHost.Owner.Services.QueryFileName(options);
            if (path == null)
                return;

            var request = ExpressionParser.Parse(File.ReadAllText(path));
            IAISessionController controller = _Engine.WorkspaceServices.BeginControllingIDE();
            var registry = new DocumentRegistry(_Engine.Services);
            controller.Apply(request, registry);
        }

        [VisibleCommand("Replay Saved Symbol Request...")]
        public void ReplaySavedSymbolRequest(CommandContext2 context)
        {
            var options = new FileDialogOptions(default(FileDialogType), "Select Saved Symbol Request", "JSON Files|*.json");
            string path = _Engine.IdeHost.Owner.Services.QueryFileName(options);
            if (path == null)
                return;

            // The top-level JSON value must be a list, or an exception is thrown. The list is
            // passed to the linear session's analysis, and nothing happens when no such session
            // exists.
            var list = DravidorDevTools.FileFormats.JsonParser.Parse(File.ReadAllText(path)) as DravidorDevTools.FileFormats.JSONObject.List ?? throw new Exception("Failed to parse JSON list");
            (_Engine.ActiveSession as AiEditSession2)?.ChatPanel.RequestContext.RequestAnalysis(false, null, new SymbolLookup2.ValueList { Items = list });
        }
    }

    /// <summary>
    /// The key used to group scopes. Default struct equality compares both Document and IsReadOnly.
    /// </summary>
    private struct ScopeKey
    {
        public readonly DocumentPath Document;
        public readonly bool IsReadOnly;

        public ScopeKey(PersistentScope scope)
        {
            Document = scope.FilePath;
            IsReadOnly = scope.IsReadOnly;
        }

        /// <summary>
        /// A read-only key prints as the path followed by "(read-only)".
        /// </summary>
        public override string ToString() => Document.ToString() + (IsReadOnly ? "(read-only)" : "");
    }

    /// <summary>
    /// When the flag is set, both fields are compared. Otherwise only the document is compared.
    /// Hashing on the document alone keeps equal keys in the same bucket in either mode.
    /// </summary>
    private class ScopeKeyComparer : IEqualityComparer<ScopeKey>
    {
        private bool _CompareReadOnlyFlag;

        public ScopeKeyComparer(bool compareReadOnlyFlag)
        {
            _CompareReadOnlyFlag = compareReadOnlyFlag;
        }

        public bool Equals(ScopeKey x, ScopeKey y)
        {
            if (_CompareReadOnlyFlag)
                return x.Equals(y);
            return x.Document == y.Document;
        }

        public int GetHashCode(ScopeKey key) => key.Document.GetHashCode();
    }

    /// <summary>
    /// Selects which snippet dialog the router shows in pinned mode.
    /// </summary>
    public enum PendingFeature
    {
        Guidelines,
        Techniques,
    }
}
