using System;
using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using ChatCompletionServerStub;
using DravidorDevTools.Documents;
using DravidorDevTools.RegularExpressions;
using ObroVex.GUI.ToolWindows;
using ObroVex.Wizards.ModelImport;
using Xunit;

/// <summary>
/// The AI assistant against the language-model server's stand-in (stubs/ChatCompletionServerStub),
/// started on loopback and named by the endpoint setting of the shipped chat-completions profile:
/// Manage AI Models lists the server's models, and an editing session sends the prompt typed in
/// its prompt editor through the shipped prompt template and takes the reply; the start installs
/// the shipped templates beside the user's own and keeps a template the user already has; the
/// regex generation of Build Message Regexes asks through the shipped Regex texts.
/// </summary>
public class AIAssistantTests : IDisposable
{
	readonly IdeCore _Ide = new IdeCore();
	readonly ChatCompletionServer _Server = new ChatCompletionServer(0, new[] { "stub-coder", "stub-reviewer" });

	public void Dispose()
	{
		_Server.Dispose();
		_Ide.Dispose();
	}

	static void WaitFor(Func<bool> condition)
	{
		var until = DateTime.Now.AddSeconds(20);
		while (!condition())
		{
			Assert.True(DateTime.Now < until, "timed out");
			Dispatcher.UIThread.RunJobs();
			System.Threading.Thread.Sleep(20);
		}
	}

	/// <summary>
	/// Manage AI Models > Add: the import wizard's pages as ModelImportWizardHost joins them, with the
	/// shipped chat-completions profile and the stand-in's endpoint; the model selection page lists
	/// what the server answers.
	/// </summary>
	static ModelSelectionPage.ModelImpl ImportFrom(AIEditingEngine engine, string endpoint)
	{
		var typePage = new ModelTypePage.ModelImpl(engine);
		typePage.UseCloud = true;
		typePage.SelectedCloudService = typePage.FilteredCloudServices.Single(s => s.Driver.ServiceName == "Chat completions server");
		var cloudPage = new CloudConfigurationPage.ModelImpl(engine);
		cloudPage.Configure(typePage.ComputeSetup(), typePage.CloudDriver);
		cloudPage.EndpointURL = endpoint;
		var selectionPage = new ModelSelectionPage.ModelImpl(engine);
		selectionPage.Configure(cloudPage.GetUpdatedSetup(), typePage.ModelTypeHintIcon);
		return selectionPage;
	}

	[AvaloniaFact]
	public void ManageAIModelsListsTheServersModels()
	{
		var selectionPage = ImportFrom(AIHost.Start(_Ide.Start()), _Server.Endpoint);
		WaitFor(() => selectionPage.FilteredModels != null);
		Assert.Equal(new[] { "stub-coder", "stub-reviewer" }, selectionPage.FilteredModels.Select(m => m.ToString()));
	}

	/// <summary>The AI engine as the start makes it, with the server's model added through Manage AI Models.</summary>
	AIEditingEngine StartWithServerModel(MainWorkspace core)
	{
		var engine = AIHost.Start(core);
		var import = ImportFrom(engine, _Server.Endpoint);
		WaitFor(() => import.FilteredModels != null);
		import.FilteredModels.Single(m => m.ToString() == "stub-coder").IsChecked = true;
		import.CommitPage(Dravidor.GUI.Portable.Dialogs.ToggleState2.FORWARD);
		return engine;
	}

	/// <summary>
	/// An editing session on main.c, opened as a workspace folder, with the server's model added
	/// through Manage AI Models and the prompt template that the start installs (the shipped
	/// AI/PromptTemplates); the instruction is typed into the prompt editor of the AI Session window.
	/// </summary>
	AiEditSession StartEditingSession(string instruction)
	{
		var core = _Ide.Start();
		var engine = StartWithServerModel(core);

		var dir = Directory.CreateTempSubdirectory("ai").FullName;
		var file = Path.Combine(dir, "main.c");
		File.WriteAllText(file, "int main()\n{\n    return 0;\n}\n");
		var path = new DocumentPath(file);
		core.workspace.OpenWorkspaceFile(dir, false);
		// As the IDE's document presenter joins an opened file to its editor and language session.
		var host = (TextDocumentView)core.documents.OpenDocument(null, path, null, OpenOptions.Activate, null).Document;
		var parameters = core.LanguageSystem.semanticOutlineHost.GetTracker(path);
		var pane = new EditorDocument5(host, host.Metadata, true, parameters, null);
		var sourceEditor = new Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter(pane, (Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter.AdvancedEditorPresenterFlags)3);
		var source = (SourceDocument)core.LanguageSystem.CreateDocumentState(host, pane, null, sourceEditor, parameters);
		source.Bind(FocusState.Focused);

		// AI > Edit with AI (DocumentLevelCommandTarget.BeginAIEditingSession) on the active file opens
		// the AI Session window, whose prompt editor takes the typed instruction.
		var session = engine.BeginEditingSession(null);
		session.OneShotMode = true;
		var view = (AdvancedLinearSessionWindow)engine.OpenAdvancedLinearSessionWindow().Control;
		var window = new Avalonia.Controls.Window { Width = 400, Height = 300, Content = view };
		window.Show();
		view.PromptEditor.Focus();
		Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(window, instruction);
		Dispatcher.UIThread.RunJobs();
		return session;
	}

	[AvaloniaFact]
	public void AnEditingSessionSendsThePromptWithItsScopeAndTakesTheReply()
	{
		var session = StartEditingSession("Return 1 instead");
		Assert.Equal("Return 1 instead", session.PromptModel.Prompt);

		session.StartStep();
		WaitFor(() => session.State != ObroVex.Session.AISessionState.Running);
		Assert.Contains("Return 1 instead", _Server.Requests.Single());
		Assert.Contains("return 0;", _Server.Requests.Single());
		// The server sent the file's code back unchanged: the step is an edit that changes nothing.
		Assert.IsType<ObroVex.Session.SavedAISession.PostprocessingResults.RegularEdit>(session.LastPostprocessingResults);
		Assert.StartsWith("Finished step #1", session.SummaryLine);
		Assert.Contains("return 0;", ((ObroVex.Interfaces.TextChatMessage)session.ChatMessages.Last()).Text);

	}
	/// <summary>
	/// A step's files (AiEditSession2's request, as AIEditingEngine.BuildMergeTargets gives them): a
	/// file that a scope takes whole, beside the session's own file, is sent whole.
	/// </summary>
	[AvaloniaFact]
	public void AFileAScopeTakesWholeIsSentWhole()
	{
		var core = _Ide.Start();
		var engine = AIHost.Start(core);
		var dir = Directory.CreateTempSubdirectory("ai").FullName;
		File.WriteAllText(Path.Combine(dir, "main.c"), "int twice(int x);\n\nint main()\n{\n    return twice(0);\n}\n");
		File.WriteAllText(Path.Combine(dir, "util.c"), "int twice(int x)\n{\n    return 2 * x;\n}\n");
		core.workspace.OpenWorkspaceFile(dir, false);
		var main = new DocumentPath(Path.Combine(dir, "main.c"));
		var util = new DocumentPath(Path.Combine(dir, "util.c"));

		var scopes = new[] { new DravidorDevTools.Parsing.SemanticOutline.PersistentScope(util, 0, default, null) };
		var files = engine.BuildMergeTargets(scopes, new DravidorDevTools.Parsing.SemanticOutline.CodeMergingStrategy.Simple(), new[] { main });

		Assert.Equal(new[] { "util.c", "main.c" }, files.Select(f => f.DocumentPath.FileName));
		Assert.All(files, f => Assert.True(f.IsInline));
	}

	[AvaloniaFact]
	public void TheStartKeepsThePromptTemplateTheUserHas()
	{
		var core = _Ide.Start();
		var own = Path.Combine(core.AppDataFolder, "AI", "PromptTemplates", "Edit.prompt");
		Directory.CreateDirectory(Path.GetDirectoryName(own));
		File.WriteAllText(own, "<AdvancedPromptTemplate><Name>Mine</Name></AdvancedPromptTemplate>");

		var engine = AIHost.Start(core);
		Assert.Equal("<AdvancedPromptTemplate><Name>Mine</Name></AdvancedPromptTemplate>", File.ReadAllText(own));
		Assert.Equal(new[] { "Debug", "Mine" }, engine.AdvancedPromptTemplates.GetItems().Select(t => t.GetValue().Name));
	}

	/// <summary>
	/// The prompt history lookup (PromptViewModel's, as PromptLookupDialog.Run makes it): a column
	/// header clicked while the stored sessions are still loading sorts nothing and leaves the list empty.
	/// </summary>
	[AvaloniaFact]
	public void SortingThePromptHistoryWhileItLoadsLeavesTheListEmpty()
	{
		var core = _Ide.Start();
		var engine = AIHost.Start(core);
		var lookup = new ObroVex.GUI.DialogWindows.PromptLookupDialog.ModelImpl(core.Services.Host, engine.SessionHistory, null);
		lookup.SortBy("StepCount");
		Assert.Null(lookup.FilteredSessionNodes);
	}

	/// <summary>
	/// Build Message Regexes: sample lines sent to the AI for the selected rule, which has no
	/// expression yet (SendToAI, as BuildMessageRegexesPresenter.ApplyOverrides calls it), start the
	/// regex generator, whose first step asks for the lines' column values through the Regex/Step1
	/// text that the start installs. The server's echo holds no JSON, so the step asks again until
	/// it gives up.
	/// </summary>
	[AvaloniaFact]
	public void GeneratingARegexAsksForTheColumnsOfTheSampleLines()
	{
		var engine = StartWithServerModel(_Ide.Start());
		var schema = new RegularExpressionSchema { ID = "Message", Fields = new[] { new RegularExpressionSchema.Field { Name = "File", Description = "the source file" }, new RegularExpressionSchema.Field { Name = "Text", Description = "the message" } } };
		var model = new RegexTestingModel(engine, new RegularExpressionSheet { Schemas = new[] { schema }, Items = new[] { new RegularExpressionSheet.Rule { Name = "gcc", SchemaID = "Message" } } }, null, "Build Message Regexes");
		model.Tree.Select(model.Tree.Nodes[0]);
		model.SendToAI(new[] { "main.c:12: error: x undeclared", "util.c:3: warning: y unused" });

		WaitFor(() => model.AIEditModel.AITaskStatus?.Type == Dravidor.Core.StatusReportType.Error);
		Assert.Equal("Failed to analyze the original lines after 5 retries", model.AIEditModel.AITaskStatus.Text);
		Assert.Contains("main.c:12: error: x undeclared\\nutil.c:3: warning: y unused", _Server.Requests[0]);
		Assert.Contains("File: the source file\\nText: the message", _Server.Requests[0]);
	}

	[AvaloniaFact]
	public void AStepWhoseServerIsGoneFailsWithTheReason()
	{
		var session = StartEditingSession("Return 1 instead");
		_Server.Dispose();

		session.StartStep();
		WaitFor(() => session.State != ObroVex.Session.AISessionState.Running);
		Assert.Equal(ObroVex.Session.AISessionState.Failed, session.State);
		Assert.Contains("Connection refused", session.StatusMessage.Text);
		Assert.Null(session.MultiStepProgress);
		Assert.True(session.CanGoBack == false && session.IsFirstStep);
	}

	/// <summary>
	/// The session's context marks in an editor (its attachment, as the augmentation registry asks
	/// for it) where the primary scope had no annotation yet when it was marked: once the primary
	/// scope moves to the whole file, the annotation then made for the old scope is not marked primary.
	/// </summary>
	[AvaloniaFact]
	public void AScopeNoLongerPrimaryIsNotMarkedPrimaryWhenItsAnnotationIsMade()
	{
		var session = StartEditingSession("Return 1 instead");
		var file = new DocumentPath(Path.Combine(Directory.CreateTempSubdirectory("ai").FullName, "main.c"));
		var main = new DravidorDevTools.Parsing.SemanticOutline.RootedSemanticOutlineNode(null, new DravidorDevTools.Parsing.SemanticOutline.RootedSemanticOutlineNode.NodeName { PrimaryName = "main" }, default, default, default, null);
		// The editing scopes as the analysis hands them over (ScopedEditPlanner.ResolvePrimaryScopes): the file, then main.
		var scopes = new[] { new DocumentContextItem(file, null), new DocumentContextItem(file, main) };
		session.RequestContext.SelectEditingScope(scopes, scopes[1]);
		var tracker = (ContextScopeTracker)((DravidorDevTools.Parsing.SemanticOutline.IAttachmentFactory<DravidorDevTools.Parsing.SemanticOutline.IAttachmentTarget, DravidorDevTools.Parsing.SemanticOutline.IAttachment>)session)
			.CreateAttachment(new EditorWithoutAnnotations(file));

		session.RequestContext.SelectedEditingScope = session.RequestContext.EditingScopes[0];
		Assert.IsType<DravidorDevTools.Editor.Interfaces.AnnotationContent2.IContextSource>(tracker.CreateScopeItem(main).Description);
	}

	/// <summary>An editor of the file whose nodes have no annotations yet (as a slot before its attachment is set).</summary>
	sealed class EditorWithoutAnnotations : DravidorDevTools.Parsing.SemanticOutline.IAttachmentTarget
	{
		public EditorWithoutAnnotations(DocumentPath path) => DocumentPath = path;
		public DocumentPath DocumentPath { get; }
		public IDisposable CreateHighlight(DravidorDevTools.Editor.Coordinates.SourceRange range, DravidorDevTools.Editor.Interfaces.AdvancedTextHighlightKind kind, Dravidor.Core.Tools.HighlightMode mode) => null;
		public IDisposable CreateNavigationBar(INavigationBarAttachment attachment) => null;
		public void Refresh() { }
		public DravidorDevTools.Editor.Interfaces.ICodeAnnotation ResolveOutlineLink(DravidorDevTools.Parsing.SemanticOutline.RootedSemanticOutlineNode node, bool createIfNecessary) => null;
		public DravidorDevTools.Parsing.SemanticOutline.RootedSemanticOutlineNode GetOutlineNode(DravidorDevTools.Parsing.SemanticOutline.VisitableNodeReference reference) => null;
	}
}

/// <summary>
/// The IDE as the AI engine reaches it, over IdeCore's core: what MainController gives it as its
/// IWorkspaceContext and EntryPoint's AIEngineHost as its IWorkspaceServices (both take the WPF
/// main window's controller), and the engine as EntryPoint.RegisterAIComponents creates it.
/// </summary>
sealed class AIHost : IWorkspaceContext, IWorkspaceServices
{
	readonly MainWorkspace _Core;
	AIEditingEngine _Engine;
	AdvancedLinearSessionWindow.ModelImpl _SessionWindow;

	AIHost(MainWorkspace core)
	{
		_Core = core;
		core.workspace.StateChanged += (workspace, e) =>
		{
			if (e is SelectionEventArgs.NameChangedEventArgs)
				WorkspaceChanged?.Invoke(this, EventArgs.Empty);
		};
	}

	public static AIEditingEngine Start(MainWorkspace core)
	{
		var host = new AIHost(core);
		core.Services.LicensingEngine = new LicenseEngine(null, "https://licensing.example/splm/getkey?Product=CodeVROOM", Guid.Empty, 1, null);
		host._Engine = new AIEditingEngine(core.SystematicNode.AddChild("AIEngine", null), host, core.commandLine, Path.Combine(core.AppDataFolder, "AI"), host);
		MelriLor.EntryPoint.InstallServiceProfiles(Path.Combine(AppContext.BaseDirectory, "AI"), host._Engine.StorageFolder);
		MelriLor.EntryPoint.RegisterModelDrivers(host._Engine.Annotations, host._Engine.StorageFolder);
		return host._Engine;
	}

	public AppHost Owner => _Core.Services.Host;
	public IMessageBus Services => _Core.messageBus;
	public ProjectOwner Cache => _Core;
	public IStatusBar Settings => _Core.StatusBar;
	public ITokenColors Preferences => null;
	public ITraceSession Tree => null;

	/// <summary>The AI Session window, as EntryPoint registers it (the WPF dock that shows it is left out).</summary>
	public IToolWindow2 GetOrCreate<T>(T key, FeatureFlags flags)
	{
		if (!Equals(key, AIToolWindowType.AdvancedLinearSession))
			throw new NotSupportedException(key.ToString());
		return _SessionWindow ??= new AdvancedLinearSessionWindow(_Engine).Model;
	}

	public void Flush() { }
	public IOpenedDocument Open(DocumentPath path, int line = -1, int column = -1, DisassemblyBlock block = null, bool activate = false) => null;
	public ProjectDocument CreateVirtualDocument(DravidorDevTools.Abstractions.VirtualDocumentRequest request) => null;

	public AugmentationRegistry AugmentationRegistry => null;
	public ElementSourceRegistry AnnotationFactories => null;
	public ITokenColors TokenColors => null;
	public event EventHandler WorkspaceChanged;
	public IBuildMessageRegexHost GetBuildMessageRegexesHost(string path) => throw new NotSupportedException();
	public string CurrentMessageRegexesHostPath => null;
	public LanguageOption[] GetKnownProgrammingLanguages() => _Core.LanguageSystem.GetAllDriverInfos();
	public IStateProvider CreatePromptSuggestionDiscovery(FileInfoEntry file) => SymbolLookup.CreateSearch(_Core, file);
	public void ResolveSymbolsFromWorkerThread(TaskContext context, TestSelection selection) => SymbolLookup.ExecuteLookups(_Core, context, selection);
	public void PublishChangedFilesFilter(FileFilterSource filter) { }
	public FileSnapshot ProvideFileSnapshot(DocumentPath path, bool flag, DocumentPath relatedPath) => _Core.LanguageSystem.OpenOutline(path, flag, relatedPath, out IndexSettings _, null);
	public StructuredEditingContext CreateStructuredEditingContext(DravidorDevTools.Parsing.SemanticOutline.RootedSemanticOutlineNode root, ConfigurationState state = null) => _Core.LanguageSystem.CreateOutlineView(root, state);
	public DravidorDevTools.Parsing.SemanticOutline.CodeTrimmingSettings GetCodeTrimmingSettings(PreferenceStore<ObroVex.Settings.AIEditingPreferences> preferences) => new DravidorDevTools.Parsing.SemanticOutline.CodeTrimmingSettings { SnippetSizeLimit = 32768 };
	public void ShowTutorials(ThreadState state) { }
	public ActionableErrorSet[] GetActionableErrorSets(ActionableErrorRequest request, DocumentPath path) => new ActionableErrorSet[0];
	public IAISessionController BeginControllingIDE() => null;
	public ObroVex.GUI.DialogWindows.AgreementDialog.AgreementSummary EvaluationModelAgreement => default;
}
