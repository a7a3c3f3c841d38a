/*
 * Starts the IDE for the AI editing product and wires the AI engine into it. BackgroundInit reads
 * the launcher's parameter dictionary and queues ForegroundInit on the loading window's
 * dispatcher. ForegroundInit builds the IDE on a worker thread, passing RegisterAIComponents as
 * the hook that creates the AI engine, its services, tool windows and model drivers. It then swaps
 * the loading window for the maximized main window. The nested classes are adapters: AIEngineHost
 * exposes workspace, language and build-log services to the engine; the others feed the about
 * window, build-message setup, load logging and tutorials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using GardaTec.Suggestions;
using Dravidor.Core.Tools;
using MelriLor.Commands;
using Dravidor.DockingFramework;
using ObroVex.GUI.Models.PromptEditor;
using ObroVex.GUI.ToolWindows;
using Dravidor.GUI.Portable;
using ObroVex.Session;
using ObroVex.Settings;
using ObroVex.GUI.DialogWindows;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Parsing.BuildLog;
using System.Threading.Tasks;
using System.Diagnostics;
using ObroVex.GUI.VirtualDocuments;
using DravidorDevTools.RegularExpressions;
using Dravidor.IDE.Framework.ProjectSystem;
using CommonAIClients;

namespace MelriLor
{
	public static class EntryPoint
	{
		/// <summary>
		/// Builds the descriptor that names the product and points at the icon folder. The folder
		/// is a WPF pack URI inside the assembly that declares ErrorReporter2, and Template
		/// supplies the about-window text.
		/// </summary>
		public static ViewDescriptor GetIDECustomization()
		{
			return new ViewDescriptor("CodeVROOM", "CodeVROOM", "pack://application:,,,/" + typeof(ErrorReporter2).Assembly.GetName().Name + ";component/Icons/16x16/", "layout")
			{
				Template = new AboutWindowCustomization(),
				Tag = "MelriLorRemote",
				Status = "https://product.example/checkupdate"
			};
		}

		/// <summary>
		/// Runs before the UI is ready, so it only unpacks parameters and hands the rest to the UI
		/// thread. Each cast on an indexer lookup throws if the launcher omitted that key or gave a
		/// value of another type. ResourcesDir is the only optional entry.
		/// </summary>
		public static void BackgroundInit(Dictionary<string, object> paramsDict)
		{
			var window = (Window) paramsDict["Window"];
			var baseDir = (string) paramsDict["BaseDir"];
			var jobFile = (string) paramsDict["InstallationJobFile"];
			var loadLog = (StringBuilder)paramsDict["LoadLog"];
			var progressCallback = (Action<string, int>) paramsDict["ProgressCallback"];
			var stageCount = (int) paramsDict["ProgressStageCount"];
			var isTemporaryDir = (bool) paramsDict["IsTemporaryDir"];

			var customization = GetIDECustomization();
			var timeLogger = new LoadTimeLogger(loadLog, progressCallback);
			// The time is measured from process start, so this first entry shows how long the
			// launcher took to get here.
			timeLogger.LogLoadingStage("Bundle assembly loaded");

			var baseDirs = new BaseDirectories(baseDir, paramsDict.GetOrDefault("ResourcesDir") as string ?? baseDir, isTemporaryDir);

			// BeginInvoke only queues ForegroundInit, so BackgroundInit returns before the IDE
			// exists. Errors inside ForegroundInit go to its own catch and are not seen by the
			// caller.
			window.Dispatcher.BeginInvoke(() => ForegroundInit(window, baseDirs, jobFile, timeLogger, customization, paramsDict));
		}

		private static async Task ForegroundInit(Window window, BaseDirectories baseDirs, string jobFile, LoadTimeLogger loadTimeLogger, ViewDescriptor customization, Dictionary<string, object> paramsDict)
		{
			// Stays null until the bootstrapper has been built, so a failure in its constructor
			// closes the window without any report.
			ErrorReporter2 dispatcher = null;
			try
			{
				var init = new IdeBootstrapper(customization, window.GetType().Assembly, baseDirs, jobFile);
				dispatcher = init.dockManager;
				// Icon and style dictionaries are set on the UI thread before CreateIde runs, so
				// the worker-thread load can already use these resources.
				dispatcher.SetIcon("pack://application:,,,/" + typeof(EntryPoint).Assembly.GetName().Name + ";component/Icons/finishflag74.png");
				dispatcher.Resources.AddDictionary(typeof(EntryPoint).Assembly, "Styles/StickyStyles.xaml");
				dispatcher.Resources.AddDictionary(typeof(EntryPoint).Assembly, "Styles/GardaTecStyles.xaml");

				// CreateIde runs on the thread pool so the loading window keeps repainting. The
				// await resumes on the WPF dispatcher, so every step after it runs on the UI
				// thread again.
				var root = await Task.Run(() => init.CreateIde(loadTimeLogger, RegisterAIComponents));
				root.MarkInitialized();

				(paramsDict.GetOrDefault("InitializationHook") as Action<object>)?.Invoke(root);

				// With the /DebugRescan switch, default fonts are supplied and the workspace state
				// is saved before the theme is applied.
				if (root.core.commandLine.HasSwitch("/DebugRescan"))
				{
					CommonThemeKeys.Fonts.ProvideDefaultFonts();
					root.SaveWorkspaceState(false);
				}

				// Subscribed after CreateIde, so the license prompt only comes from checks raised
				// once the IDE object exists.
				root.EulaCheckRequested += Ide_PresentEULA;

				root.ApplyThemeAndFonts();

				var content = new Dravidor.IDE.GUI.Root.IDERoot();
				content.Backend = root;
				
				var mainWindow = new Window
				{
					Icon = window.Icon,
					WindowState = WindowState.Maximized,
					ResizeMode = ResizeMode.CanResizeWithGrip,
					AllowsTransparency = true,
					WindowStyle = WindowStyle.None
				};

				content.AttachToWindow(mainWindow);
				// Explicit shutdown keeps the application alive while the loading window is closed
				// and no other window is visible yet.
				Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

				window.Close();
				mainWindow.Show();
				Application.Current.MainWindow = mainWindow;

				// The normal mode is restored only after the new window has become MainWindow, so
				// from here on closing it ends the application.
				Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

				loadTimeLogger.ExportLog(root.errorReporter);
			}
			catch (Exception ex)
			{
				if (dispatcher != null)
				{
					dispatcher.ReportException(ex);
				}
				window.Close();
				return;
			}
		}


		/// <summary>
		/// Value holds the license version the user has accepted. Below 1, the agreement text is
		/// read from the embedded EULA.txt resource and shown modally. If the user declines, the
		/// method returns with args unchanged. If the user accepts, or had already accepted version
		/// 1 or later, 1 is stored and IsCanceled is set.
		/// </summary>
		private static void Ide_PresentEULA(MainController obj, CancelableEventArgs args)
		{
			if (args.Value < 1)
			{
				var summary = new AgreementDialog.AgreementSummary
				{
					Title = "End User License Agreement",
					ResourceName = typeof(EntryPoint).Assembly.GetName().Name + ".EULA.txt",
					ResourceAssembly = typeof(EntryPoint).Assembly,
				};

				if (!obj.Owner.ShowModel<bool>(new AgreementDialog.ModelImpl(obj, summary)))
					return;
			}

			args.Value = 1;	//Agreed to license version 1
			args.IsCanceled = true;
		}

		/// <summary>
		/// Called by CreateIde on its worker thread. Its steps run in order: the licensing engine,
		/// then the AI engine and its services, then the token types and drivers, then commands,
		/// tool windows and IPC handlers. The progress values 5 and 6 bracket this stage on the
		/// loading screen.
		/// </summary>
		public static void RegisterAIComponents(MainController root, ILoadLogger logger)
		{
			logger?.LogLoadingStage("Loading AI engine", 5);

			// The preferences cast throws InvalidCastException if PreferencesFile is not a
			// PreferenceProvider, and that aborts the whole registration.
			root.core.Services.LicensingEngine = new LicenseEngine(root.errorReporter, "https://licensing.example/splm/getkey?Product=CodeVROOM", new Guid("00000000-0000-0000-0000-000000000000"), 1, ((PreferenceProvider)root.core.PreferencesFile).GetPreferences<Dravidor.IDE.Framework.CommonIDEPreferences>());

			// The engine gets its own child node in the object tree and keeps its data under the
			// user's app-data AI folder. That folder is aiEngine.StorageFolder, used below.
			var aiEngine = new AIEditingEngine(root.core.SystematicNode.AddChild("AIEngine", null), root, root.core.commandLine, Path.Combine(root.core.AppDataFolder, "AI"), new AIEngineHost(root), ViewFlags.None);
			root.core.Services.RegisterService<IBuildMessageSetup>(new SetupService(root, aiEngine));
			// The engine's router becomes a virtual-document factory. SetupService later looks it
			// up by FactoryID to open the BuildMessageRegexes documents.
			root.RegisterVirtualFactory(aiEngine.DocumentRouter);

			root.tokenColorRegistry.RegisterScalarToken<PromptTagType>("AI Prompt", TokenSearchGroupKind.AIContent);
			root.tokenColorRegistry.RegisterScalarToken<AIReportTagType>("AI Report", TokenSearchGroupKind.AIContent);
			root.tokenColorRegistry.RegisterScalarToken<AIRelatedLineType>("AI Log", TokenSearchGroupKind.AIContent);

			// Must run before RegisterModelDrivers, which reads only the copies in the storage
			// folder and never the shipped folder beside the assembly.
			InstallServiceProfiles(Path.Combine(Path.GetDirectoryName(typeof(EntryPoint).Assembly.Location), "AI"), aiEngine.StorageFolder);
			RegisterModelDrivers(aiEngine.Annotations, aiEngine.StorageFolder);

			var host = new DocumentLevelCommandTarget(aiEngine);
			ErrorReporter.RegisterCommandTarget(root.core.SystematicNode, host, Dravidor.ObjectSystem.CommandFlags.None);
			root.core.Services.RegisterService<DocumentLevelCommandTarget>(host);

			// Each factory builds a new window model only when the tool window is requested, and
			// every model shares the same engine instance.
			root.toolWindows.RegisterToolWindow(AIToolWindowType.Diagnostics, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom), request => new ToolWindowManager.ToolWindowAdapter(request, new AIDiagnosticsToolWindow(aiEngine).Model));
			root.toolWindows.RegisterToolWindow(AIToolWindowType.AdvancedLinearSession, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom), request => new ToolWindowManager.ToolWindowAdapter(request, new AdvancedLinearSessionWindow(aiEngine).Model));
			root.toolWindows.RegisterToolWindow(AIToolWindowType.ContextFineTuning, DockableObjectLocation.DockedAtMainWindow(Dock.Left), request => new ToolWindowManager.ToolWindowAdapter(request, new ContextFineTuningWindow(aiEngine).Model));
			root.toolWindows.RegisterToolWindow(AIToolWindowType.RegexTesting, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom), request => new ToolWindowManager.ToolWindowAdapter(request, new RegexTestingToolWindow.ModelImpl(aiEngine, request.Ide)));

			root.core.Services.RegisterService<AIEditingEngine>(aiEngine);
			// Clearing the workspace ends any running AI session, so a session cannot outlive the
			// files it edits.
			root.core.workspace.Cleared += (s, a) => aiEngine.EndActiveSession();

			// Remote scope commands arrive off the UI thread. The handler first reports read-only
			// activity, then runs the engine call through the IDE scheduler and returns its string
			// result to the sender.
			root.SendIpcRequest("scopecmd", x =>
			{
				root.busyScope.ReportReadOnlyActivity();
				return root.Owner.Scheduler.Invoke<string>(() => aiEngine.HandleRemoteRequest(x));
			}, true);

			root.SendIpcRequest("isAISessionActive", aiEngine.IsEditingActive, false);

			root.RegisterTutorialProvider(new TutorialHandler(aiEngine, root));

			// Opening a saved session file (.ais) shows a read-only viewer, titled with the file
			// name without its extension.
			DocumentViewExtensions.RegisterDocumentView<SavedAISession>(root.core.Projects.Documents, ".ais",
				(co, path) => new SavedAISessionViewer(co, path.NameWithoutExtension, root.tokenColorRegistry));

			logger?.LogLoadingStage("Loaded AI engine", 6);
		}

		/// <summary>
		/// Copies the AI service profiles and prompt templates that the program ships
		/// (AI/ServiceProfiles and AI/PromptTemplates beside the IDE bundle, with their subfolders such
		/// as PromptTemplates/Regex) into the user's AI folder, where RegisterModelDrivers, the engine's
		/// template store and ReadPromptTemplateText read them beside the user's own. A shipped
		/// profile replaces the copy an earlier version left there; a template the user already has
		/// is kept.
		/// </summary>
		public static void InstallServiceProfiles(string shippedFolder, string storageFolder)
		{
			// Each pair is a subfolder name and whether a shipped file overwrites an existing
			// copy. Nested files keep their relative path: source/Regex/a.txt becomes
			// target/Regex/a.txt. The target folder is created even when nothing is shipped, so
			// RegisterModelDrivers can always enumerate ServiceProfiles.
			foreach (var (folder, replace) in new[] { ("ServiceProfiles", true), ("PromptTemplates", false) })
			{
				var source = Path.Combine(shippedFolder, folder);
				var target = Path.Combine(storageFolder, folder);
				Directory.CreateDirectory(target);
				if (Directory.Exists(source))
					foreach (var fn in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
					{
						var copy = Path.Combine(target, Path.GetRelativePath(source, fn));
						Directory.CreateDirectory(Path.GetDirectoryName(copy));
						if (replace || !File.Exists(copy))
							File.Copy(fn, copy, replace);
					}
			}
		}

		/// <summary>
		/// The second parameter is the AI storage folder, not a regex list. Profiles are read from
		/// its ServiceProfiles subfolder.
		/// </summary>
		public static void RegisterModelDrivers(AIModelCatalog reg, string startupMessageRegexes)
		{
			var drvDir = Path.Combine(startupMessageRegexes, "ServiceProfiles");
			string sharedPropertiesPath = Path.Combine(drvDir, "CommonProperties.xml");
			SharedAIServicePropertyCollection sharedProperties = null;
			// A missing or unreadable CommonProperties.xml leaves sharedProperties null. Profiles
			// then register without the shared properties, and loading does not stop.
			if (File.Exists(sharedPropertiesPath))
			{
				try
				{
					sharedProperties = ConfigSerializer.Load<SharedAIServicePropertyCollection>(sharedPropertiesPath);
				}
				catch
				{}
			}
			// Only the top level is scanned. A base profile is itself a .aiservice file, so it is
			// registered as a driver on its own as well as being merged into profiles that inherit
			// it.
			foreach(var fn in Directory.GetFiles(drvDir, "*.aiservice"))
			{
				try
				{
					var profile = ConfigSerializer.Load<AIServiceClientProfile>(fn);
					// Inherit names a sibling file without its extension: Inherit "Base" loads
					// Base.aiservice from the same folder. This method loads only that one named
					// base; it does not follow the base's own Inherit.
					if(profile.Inherit != null)
					{
						var baseProfile = ConfigSerializer.Load<AIServiceClientProfile>(Path.Combine(Path.GetDirectoryName(fn), profile.Inherit + ".aiservice"));
						profile.ImportBaseProfile(baseProfile);
					}

					if (sharedProperties != null)
						profile.MergeSharedProperties(sharedProperties);

					reg.RegisterDriver(new AIServiceProfileView(profile));
				}
				catch
				{}
			}
		}

		/// <summary>
		/// Records each stage as "[elapsed msec]: message" and forwards the message and percentage
		/// to the launcher's progress callback. The default -1 is passed on unchanged.
		/// </summary>
		private class LoadTimeLogger : ILoadLogger
		{
			private StringBuilder _LoadLog;
			private readonly Action<string, int> _UpdateProgress;

			public LoadTimeLogger(StringBuilder sb, Action<string, int> progressCallback)
			{
				_LoadLog = sb;
				_UpdateProgress = progressCallback;
			}

			public void LogLoadingStage(string msg, int optionalProgressPercentage = -1)
			{
				// Elapsed time is counted from process start and rounded by f0. For example,
				// 1234.6 ms prints as "[1235 msec]: Bundle assembly loaded".
				_LoadLog.AppendLine(string.Format("[{0:f0} msec]: {1}", (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds, msg));
				_UpdateProgress(msg, optionalProgressPercentage);
			}

			public void ExportLog(DiagnosticsLogger con)
			{
				// AppendLine ends every entry with a newline, so splitting on '\n' yields one
				// piece per stage plus an empty last piece. Each piece is logged at Info severity.
				foreach (var s in _LoadLog.ToString().Split('\n'))
					con.LogInfo(s, LogSeverity.Info);
			}
		}

		private class AboutWindowCustomization : IAboutProvider
		{
			private void RaiseSummaryChangedEvent()
			{
				SummaryChanged?.Invoke(this, EventArgs.Empty);
			}

			public event EventHandler SummaryChanged;

			/// <summary>
			/// With a licensee organization, the about window shows the licensee and support
			/// expiry. Otherwise it shows the community edition and any trial expiry. The year is
			/// padded to four digits and the month and day to two.
			/// </summary>
			public AboutInfo GetAboutWindowSummary(ServiceHost ctx)
			{
				var info = new AboutInfo
				{
					ProductMotto = "Productivity at your fingertips!",
					ProductURL = "https://product.example/",
					ProductName = "https://product.example/buy/"
				};

				var le = ctx.Services.Services.LicensingEngine as LicenseEngine;
				var details = le?.GetLicensedProductInfo(true);
				if (!string.IsNullOrEmpty(details?.LicenseeOrganization))
				{
					info.InfoLine1 = "This copy of CodeVROOM has been licensed to:";
					if (!string.IsNullOrEmpty(details.ContactPerson))
						info.InfoLine2 = details.LicenseeOrganization + " / " + details.ContactPerson;
					else
						info.InfoLine2 = details.LicenseeOrganization;

					var date = details.Expiration.Date;
					info.InfoLine3 = string.Format("Technical support expires on {0:d4}-{1:d2}-{2:d2}", date.Year, date.Month, date.Day);
				}
				else
				{
					info.InfoLine1 = "Free Community Edition";
					if (details != null)
					{
						var date = details.Expiration.Date;
						// DateTime.MinValue is read as "no end date", so the open-ended message is
						// shown instead of a formatted expiry.
						if (date == DateTime.MinValue)
							info.InfoLine3 = "Advanced features unlocked until a stable release";
						else
							info.InfoLine3 = string.Format("Trial for advanced features expires on {0:d4}-{1:d2}-{2:d2}", date.Year, date.Month, date.Day);
					}
					info.InfoLinkText = "Compare CodeVROOM editions";
				}

				// The key button is added in every case, including when le is null because no
				// LicenseEngine is registered.
				info.Entries = new IClickableItem[] { new EnterKeyButton(ctx, le, this) };

				return info;
			}

			private class EnterKeyButton : IClickableItem
			{
				private ServiceHost _Ctx;
				private readonly LicenseEngine _LicensingEngine;
				private readonly AboutWindowCustomization _Instance;

				public EnterKeyButton(ServiceHost ctx, LicenseEngine licensingEngine, AboutWindowCustomization instance)
				{
					_Ctx = ctx;
					_LicensingEngine = licensingEngine;
					_Instance = instance;
				}

				public string Text => "Enter Key";

				/// <summary>
				/// After the key dialog closes, SummaryChanged is raised so the about window can
				/// call GetAboutWindowSummary again and show the new license state.
				/// </summary>
				public void HandleClick()
				{
					EditSessionLauncher.DisplayModal(_Ctx.Services.Services.Host, _LicensingEngine);
					_Instance.RaiseSummaryChangedEvent();
				}
			}
		}

		private class SetupService : IBuildMessageSetup
		{
			private readonly MainController _Root;
			private AIEditingEngine _Engine;

			public SetupService(MainController root, AIEditingEngine engine)
			{
				_Root = root;
				_Engine = engine;
			}

			/// <summary>
			/// Opens a global virtual document keyed by the project's full path through the
			/// engine's router. If that document does not implement IOverrideApplier, nothing is
			/// applied.
			/// </summary>
			public void SetupBuildMessageRegexesForProject(ProjectWorkspace.ActiveProjectInfo primaryProject, Executable sink, string[] allowedSchemas)
			{
				var cfg = _Root.CreateVirtualDocument(new VirtualDocumentRequest.Global(_Engine.DocumentRouter.FactoryID, "BuildMessageRegexes:" + primaryProject.ProjectId.Path.FullPath)).VirtualDocument as IOverrideApplier;
				cfg?.ApplyOverrides(sink, allowedSchemas);
			}
		}

		/// <summary>
		/// The workspace view the AI engine works through. It also keeps the one "changed files"
		/// tree filter it last registered, so that filter can be replaced or dropped.
		/// </summary>
		private class AIEngineHost : IWorkspaceServices
		{
			private MainController _Root;
			IDisposable _AttachedNamedFilter;

			private const string GlobalBuildMessageRegexesPath = "(global)";

			public AIEngineHost(MainController root)
			{
				_Root = root;
				_Root.core.workspace.StateChanged += Workspace_WorkspaceEvent;
			}

			/// <summary>
			/// A rename of the workspace drops the changed-files filter and tells the engine,
			/// through WorkspaceChanged, to refresh its state.
			/// </summary>
			private void Workspace_WorkspaceEvent(ProjectWorkspace sender, SelectionEventArgs ev)
			{
				if (ev is SelectionEventArgs.NameChangedEventArgs)
				{
					DisposeHelper.Dispose(ref _AttachedNamedFilter);
					WorkspaceChanged?.Invoke(this, EventArgs.Empty);
				}
			}

			public AugmentationRegistry AugmentationRegistry => _Root.augmentationManager;
			public AnnotationFactories AnnotationFactories => _Root.augmentationManager.ElementSources;
			public ITokenColors TokenColors => _Root.tokenColorRegistry;

			/// <summary>
			/// With no active project it returns the "(global)" marker. GetBuildMessageRegexesHost
			/// refuses that marker.
			/// </summary>
			public string CurrentMessageRegexesHostPath
			{
				get
				{
					var prj = _Root.core.workspace.GetActiveProject(false);
					if (prj.Project == null)
						return GlobalBuildMessageRegexesPath;
					return prj.ProjectId.Path.FullPath;
				}
			}

			public AgreementDialog.AgreementSummary EvaluationModelAgreement
			{
				get
				{
					return new AgreementDialog.AgreementSummary
					{
						Title = "Evaluation Model Access",
						URL = "https://product.example/models/terms.xml"
					};
				}
			}

			public event EventHandler WorkspaceChanged;

			public LanguageOption[] GetKnownProgrammingLanguages()
			{
				return _Root.core.LanguageSystem.GetAllDriverInfos();
			}

			public IStateProvider CreatePromptSuggestionDiscovery(FileInfoEntry document)
			{
				return SymbolLookup.CreateSearch(_Root.core, document);
			}

			public void ResolveSymbolsFromWorkerThread(TaskContext suggestions, TestSelection cancel)
			{
				SymbolLookup.ExecuteLookups(_Root.core, suggestions, cancel);
			}

			/// <summary>
			/// The previous filter is disposed first, so at most one changed-files filter stays
			/// registered. A null container or null file list just clears it. Files that belong to
			/// no project are left out of the new filter.
			/// </summary>
			public void PublishChangedFilesFilter(FileFilterSource container)
			{
				DisposeHelper.Dispose(ref _AttachedNamedFilter);
				if (container?.ModifiedFiles() != null)
				{
					var nodes = new List<DocumentEntry2>();
					foreach (ChangedFileEntry mf in container.ModifiedFiles())
					{
						var doc = _Root.core.workspace.GetProjectForDocument(mf.Path, out int _);
						if(doc != null)
							nodes.Add(new DocumentEntry2(mf.Path, doc, mf.Editor));
					}

					_AttachedNamedFilter = _Root.core.workspace.ViewManager.Filters.Register(new SourceSelector.ArrayItemSource(nodes.ToArray(), "Show changed files only", FileTreeFilterKind.ChangedDocuments, 10) {IsEnabled = true});
				}
			}

			public FileSnapshot ProvideFileSnapshot(DocumentPath path, bool expectedExists, DocumentPath baseDir)
			{
				return _Root.core.LanguageSystem.OpenOutline(path, expectedExists, baseDir, out IndexSettings _, null);
			}

			/// <summary>
			/// Throws with a message the engine can show when no project is open, when no project
			/// has this path, or when the project cannot store common properties.
			/// </summary>
			public IBuildMessageRegexHost GetBuildMessageRegexesHost(string virtualPath)
			{
				if (virtualPath == GlobalBuildMessageRegexesPath)
					throw new Exception("Please open a project first");

				var prj = _Root.core.workspace.ProjectObjects.FirstOrDefault(b => b.Location.FullPath == virtualPath) ?? throw new Exception("No such project: " + virtualPath);
				return new ProjectWrapper(_Root, prj as IProjectHandle ?? throw new Exception(prj.Output.Label + " does not support editing common properties"));
			}

			/// <summary>
			/// The preferences are ignored, and every caller gets the same 32768 snippet limit.
			/// </summary>
			public CodeTrimmingSettings GetCodeTrimmingSettings(PreferenceStore<AIEditingPreferences> preferences)
			{
				return new CodeTrimmingSettings { SnippetSizeLimit = 32768 };
			}

			public StructuredEditingContext CreateStructuredEditingContext(RootedSemanticOutlineNode node, ConfigurationState state = null)
			{
				return _Root.core.LanguageSystem.CreateOutlineView(node, state);
			}

			public void ShowTutorials(ThreadState state)
			{
				ErrorReporter2.OpenPath("https://product.example/tutorials");
			}

			/// <summary>
			/// Only entries of type Error are used. Duplicate references are removed, and the "Last
			/// build" set is added only when there is at least one error, so an error-free build
			/// gives an empty array.
			/// </summary>
			public ActionableErrorSet[] GetActionableErrorSets(ActionableErrorRequest request, DocumentPath path)
			{
				var result = new List<ActionableErrorSet>();
				if (!request.ExcludeBuildErrors)
				{
					var messages = ((BuildLogBase)_Root.core.WorkspaceCommands.CommandRunner)?.AllMessages;
					if (messages != null)
					{
						if (messages.Count(m => m.Record.Type == ParsedBuildMessageType.Error) > 0)
							result.Add(new FilteredErrorReport("Last build", messages.Where(m => m.Record.Type == ParsedBuildMessageType.Error).Select(TranslateError).Distinct().ToArray()));
					}
				}
				return result.ToArray();
			}

			/// <summary>
			/// Returns null unless the debugger is active, so the engine can drive the IDE only
			/// during a debug session.
			/// </summary>
			public IAISessionController BeginControllingIDE()
			{
				if (!_Root.core.debugger.IsActive)
					return null;
				return new DebuggerControlSession(_Root);
			}

			private ActionableReference TranslateError(BuildMessage2 msg)
			{
				return new ActionableReference
				{
					Kind = ActionableReferenceKind.Error,
					Location = msg.Record.Location.Position,
					Path = msg.Record.Location.File,
					Text = msg.Record.Description
				};
			}

			class ProjectWrapper : IBuildMessageRegexHost
			{
				private readonly MainController _Root;
				private IProjectHandle _Prj;
	
				public ProjectWrapper(MainController root, IProjectHandle prj)
				{
					_Root = root;
					_Prj = prj;
				}

				public string UserFriendlyName => _Prj.Output.Label;

				/// <summary>
				/// The getter starts from the project's own sheet, or an empty one, and overwrites
				/// its Schemas with the global defaults. The setter clears Schemas before storing,
				/// so only the expressions are kept per project, and then reloads the project so
				/// they take effect.
				/// </summary>
				public RegularExpressionSheet BuildMessageRegexes
				{
					get
					{
						var tmp = _Prj.GetProjectProperties()?.BuildMessageRegexes ?? new RegularExpressionSheet();
						var defaults = _Root.core.WorkspaceCommands.RegexFilterFactory.GetSheet();
						tmp.Schemas = defaults.Schemas;
						return tmp;
					}
					set
					{
						var props = _Prj.GetProjectProperties();
						if (props == null)
							throw new Exception("Cannot update properties for " + _Prj.Output.Label);
						if (value != null)
							value.Schemas = null;
						props.BuildMessageRegexes = value;
						_Prj.Load();
					}
				}
			}

			class GlobalWrapper : IBuildMessageRegexHost
			{
				MainController _Root;

				public GlobalWrapper(MainController root)
				{
					_Root = root;
				}

				public string UserFriendlyName => "Global";
				public RegularExpressionSheet BuildMessageRegexes
				{
					get => _Root.core.WorkspaceCommands.RegexFilterFactory.GetSheet();
					set => _Root.core.WorkspaceCommands.RegexFilterFactory.SaveSheet(value);
				}
			}
		}

		private class TutorialHandler : ITutorialHandler
		{
			private AIEditingEngine _AiEngine;
			private readonly MainController _Ide;

			public TutorialHandler(AIEditingEngine aiEngine, MainController ide)
			{
				_AiEngine = aiEngine;
				_Ide = ide;
			}

			/// <summary>
			/// The fixed ID connects tutorials to this handler. Opening one loads a tutorial
			/// session into the engine with a new outline view that has no node or state.
			/// </summary>
			public string ID => "dravidor.ai";
			public void OnTutorialOpened(PromptLookupOptions tutorialAndWindow, TutorialSummary summary)
			{
				_AiEngine.LoadTutorialSession(summary, _Ide.core.LanguageSystem.CreateOutlineView(null, null));
			}
		}
	}
}
