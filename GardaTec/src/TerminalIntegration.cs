/*
 * Connects the IDE's main controller to a terminal subsystem. The constructor registers a virtual
 * document factory, subscribes to workspace state changes, loads the global terminal preferences
 * and registers two file-tree command targets that send "open in terminal" requests to the
 * terminal tool window. When a workspace opens, a WorkspaceTerminalContext is created that loads
 * the workspace's settings and history; when it closes, that context saves them and is dropped,
 * and both events raise SelectionChanged. CreateEditor writes the command to a temporary script,
 * starts it in a pseudo-terminal and wraps the process and script in a TerminalSession that
 * disposes both. The environment-sets virtual document edits the workspace context's environments
 * and writes them back on Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Services;
using Dravidor.IDE.GUI.DialogWindows;
using Dravidor.IDE.GUI.ToolWindows;
using Dravidor.IDE.Interfaces.ProjectSystem;
using Dravidor.ObjectSystem;
using GardaTec;
using GardaTec.Terminal;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Commands;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Terminal;

internal class TerminalIntegration : IEditorHost
{
	MainController _Controller;
	TerminalDocumentFactory _DocumentFactory;
	/// <summary>
	/// The context loads this history file from the workspace state directory and saves it into the
	/// directory named by the close event, so renaming it leaves earlier history behind.
	/// </summary>
	const string TerminalHistoryFileName = "TerminalHistory.xml";
	/// <summary>
	/// Null while no workspace is open: OnWorkspaceStateChanged sets it on a path-changed event and
	/// clears it on a value-changed event. EnvironmentSetsDocument's constructor reads it without a
	/// null check, so that document expects an open workspace.
	/// </summary>
	WorkspaceTerminalContext _WorkspaceContext;
	readonly PreferenceStore<GlobalSmartTerminalPreferences> _Preferences;
	/// <summary>
	/// Holds the source added by the last VisitDocuments call, which disposes it before adding a
	/// new one, so at most one command-set runner is registered at a time.
	/// </summary>
	IDisposable _CommandSetSubscription;

	public ISmartTerminalHost[] ContentTypes
	{
		get
		{
			// Returns null rather than an empty array when no workspace is open, so callers must
			// handle null.
			if (_WorkspaceContext == null)
				return null;
			return new ISmartTerminalHost[] { _WorkspaceContext };
		}
	}

	void ShowFolderInTerminal(CommandContext2 context, DocumentPath folder)
	{
		// Only local folders are handled; a path with a target ID throws.
		if (folder.TargetID != null)
			throw new NotSupportedException("Navigating to remote targets is not supported yet");

		// If the terminal window's model is not a SmartTerminalToolWindow.ModelImpl, the as-cast
		// yields null and the request does nothing.
		var model = _Controller.toolWindows.GetPortableCommonWindow(TerminalMenuCommand.Terminal) as SmartTerminalToolWindow.ModelImpl;
		if (model != null)
			model.GoToFolder(folder);
	}

	public PreferenceStore<GlobalSmartTerminalPreferences> TerminalPreferences
	{
		get
		{
			return _Preferences;
		}
	}

	public TerminalIntegration(MainController controller)
	{
		_Controller = controller;
		// The factory is kept in a field because WorkspaceTerminalContext.Stop later asks the
		// controller for its EnvironmentSets document by FactoryID.
		_Controller.RegisterVirtualFactory(_DocumentFactory = new TerminalDocumentFactory(this));
		_Controller.core.Workspace.StateChanged += OnWorkspaceStateChanged;
		_Preferences = ((PreferenceProvider)_Controller.core.PreferencesFile).GetPreferences<GlobalSmartTerminalPreferences>();
		ErrorReporter.RegisterCommandTarget(_Controller.core.SystematicNode, new FileNavigationCommandsImpl(this), CommandFlags.None);
		ErrorReporter.RegisterCommandTarget(_Controller.core.SystematicNode, new FolderNavigationCommandsImpl(this), CommandFlags.None);
	}

	void OnWorkspaceStateChanged(ProjectWorkspace sender, SelectionEventArgs e)
	{
		// The outgoing context saves its settings before the field is cleared, because
		// SaveSettings still needs its terminal and settings source.
		if (e is SelectionEventArgs.ValueChangedEventArgs closedArgs)
		{
			_WorkspaceContext?.SaveSettings(closedArgs);
			_WorkspaceContext = null;
			RaiseSelectionChanged(new TerminalNotification.ExitNotification());
			return;
		}

		if (e is SelectionEventArgs.PathChangedEventArgs openedArgs)
		{
			_WorkspaceContext = new WorkspaceTerminalContext(this, openedArgs);
			RaiseSelectionChanged(new TerminalNotification.ExitNotification());
		}
	}

	public event TypedEventHandler<IEditorHost, TerminalNotification> SelectionChanged;

	public IDocumentStatus GetDocumentState(DocumentPath path)
	{
		return new DefaultDocumentStatus();
	}

	public DocumentPath ActiveDocument
	{
		get
		{
			// Falls back to a default DocumentPath when the active document is not a dockable
			// document view.
			return (_Controller.core.activeDocument.Value as IDockableDocumentView)?.DocumentObject.FullPath ?? default(DocumentPath);
		}
	}

	void RaiseSelectionChanged(TerminalNotification notification)
	{
		SelectionChanged?.Invoke(this, notification);
	}

	public IStreamPair CreateEditor(CommandTarget2 target)
	{
		var startInfo = new PtyStartInfo
		{
			WorkingDirectory = target.Command.WorkingDirectory.FullPath,
			Rows = target.Environment.Rows,
			Columns = target.Environment.Columns,
		};

		// Non-positive sizes fall back to 25 rows by 80 columns, so Rows=0 with Columns=120 gives
		// a 25x120 terminal.
		if (startInfo.Rows <= 0)
			startInfo.Rows = 25;
		if (startInfo.Columns <= 0)
			startInfo.Columns = 80;

		// The extension and the flag passed to WriteScript both follow the host path mode, so the
		// script's syntax matches the interpreter chosen below. The writer is disposed before the
		// process starts, so the script is complete on disk.
		TemporaryFile scriptFile = _Controller.core.tempFiles.CreateTempFile("termcmd", FeatureFlags2.HostPathMode == PathMode.Windows ? ".bat" : ".sh");
		using (var writer = new StreamWriter(scriptFile.Path))
		{
			Executable command = target.Command;
			command.WriteScript(writer, FeatureFlags2.HostPathMode == PathMode.Windows);
		}

		if (FeatureFlags2.HostPathMode == PathMode.Windows)
		{
			startInfo.Executable = "cmd";
			// The script path is quoted so that a path with spaces reaches cmd as one argument.
			startInfo.Arguments = new string[] { "/c", "\"" + scriptFile.Path + "\"" };
		}
		else
		{
			// Uses the SHELL environment variable, falling back to bash when it is unset or empty.
			startInfo.Executable = System.Environment.GetEnvironmentVariable("SHELL");
			if (string.IsNullOrEmpty(startInfo.Executable))
				startInfo.Executable = "bash";
			startInfo.Arguments = new string[] { scriptFile.Path };
			startInfo.AddOption("--ptyexec");
		}

		PtyProcess process = PtyFactory.Create(startInfo);
		process.Start();
		// The session takes over the process and the temporary script. Its displayed command line
		// is the working directory, then the prompt, then the command text.
		return new TerminalSession(process, scriptFile, new CommandLine2(target.Command, target.Command.WorkingDirectory + PromptExtensions.GetPrompt(this, default(DocumentPath)) + target.Command.CommandLine));
	}

	public void NavigateTo(DocumentPath path, SourceCoordinates? coordinates = null)
	{
		if (!path.IsValid)
			return;

		// Passes -1 for both line and character offset when no coordinates are given.
		_Controller.Open(path, coordinates.HasValue ? coordinates.GetValueOrDefault().Line : -1, coordinates.HasValue ? coordinates.GetValueOrDefault().CharOffset : -1, null, false);
	}

	public void RenameFile(string oldPath, string newPath)
	{
		_Controller.RunTerminalCommand(oldPath, newPath);
	}

	public IServices GetEditorSession(Executable executable, ILogService log)
	{
		// Uses the session from the active project's selected item when the project implements
		// IProjectSelector and it returns one. Otherwise a new IServices is created and filled
		// with the workspace's regex sheets.
		IServices session = (_Controller.core.Workspace.GetActiveProject(false).Project as IProjectSelector)?.Selected?.RunWithWaitHandle(log, null);
		if (session == null)
		{
			session = new IServices(log, null);
			_Controller.core.WorkspaceCommands.CollectRegexSheets(session);
		}
		return session;
	}

	public void VisitDocuments(CommandSet commands, Action<LineRange> callback)
	{
		if (commands == null)
			return;

		DisposeHelper.Dispose<IDisposable>(ref _CommandSetSubscription);
		// Each result first looks up the terminal tool window and then goes to the caller's
		// callback.
		var runner = new CommandSetRunner(commands, result =>
		{
			_Controller.toolWindows.GetPortableCommonWindow(TerminalMenuCommand.Terminal);
			callback(result);
		});
		_CommandSetSubscription = _Controller.core.WorkspaceCommands.MessageSourceList.AddSource(runner.CreateSource(), true);
		// The Errors window is made visible so the runner's messages can be seen.
		_Controller.toolWindows.OpenCommonToolWindow(CommonToolWindowType.Errors, VisibilityMode.Visible);
	}

	public bool IsOpen(DocumentPath path)
	{
		return FeatureFlags2.HostPathMode == PathMode.Windows;
	}

	public void SetDiagnostics(IProjectContext context, List<EditAction> actions)
	{
		// Both actions call GetModeSwitcher only when clicked: build commands use LockMode.None
		// and clean commands use LockMode.Shared. A project without mode-switching support
		// therefore throws only when the action runs.
		actions.Add(new MenuAction("Import to build commands", () => GetModeSwitcher().SetMode(context.Project, LockMode.None), null) { Icon = CommonActionIcons.Build });
		actions.Add(new MenuAction("Import to clean commands", () => GetModeSwitcher().SetMode(context.Project, LockMode.Shared), null));

		// The regex inference action is offered only when the service is registered.
		IBuildMessageSetup regexService = _Controller.core.Services.TryGet<IBuildMessageSetup>();
		if (regexService != null)
			actions.Add(new MenuAction("Infer regexes for error messages", () => InferErrorRegexes(context, regexService), null));
	}

	void InferErrorRegexes(IProjectContext context, IBuildMessageSetup regexService)
	{
		ProjectWorkspace.ActiveProjectInfo activeProject = _Controller.core.Workspace.GetActiveProject(true);
		// Shows the text of every build line in a filter dialog. Only a non-empty selection
		// reaches the regex service, together with the active project.
		var dialog = new LineFilterDialog.ModelImpl(DataExtensions.ArraySelect<CachedLineList.BuildLine, string>(context.Connect().Lines, line => line.GetText()));
		string[] selectedLines = _Controller.Owner.ShowModel<string[]>(dialog);
		if (!DataExtensions.IsNullOrEmpty(selectedLines))
			regexService.SetupBuildMessageRegexesForProject(activeProject, context.Project, selectedLines);
	}

	IModeSwitcher GetModeSwitcher()
	{
		// Throws when the project document can't be opened or its virtual document is not an
		// IModeSwitcher.
		return _Controller.core.WorkspaceCommands.OpenProjectDocument(_Controller.core.workspace.GetActiveProject(true))?.VirtualDocument as IModeSwitcher ?? throw new Exception("The active project does not support importing build commands");
	}

	public DocumentPath GetCanonicalPath(DocumentPath path)
	{
		// Only existing directories are accepted. The path is normalized with Path.GetFullPath and
		// keeps its target ID, so C:\a\b\..\c becomes C:\a\c.
		if (!Directory.Exists(path.FullPath))
			throw new Exception(path.FullPath + " is not a valid directory path");

		return new DocumentPath(Path.GetFullPath(path.FullPath), path.TargetID, null);
	}

	public DocumentPath ResolveRelativePath(DocumentPath basePath, string title, ErrorReporter2 reporter)
	{
		// The file dialog starts in basePath, and the chosen path keeps basePath's target ID.
		string selectedPath = reporter.Services.QueryFileName(new FileDialogOptions(Dravidor.GUI.Portable.Services.FileDialogType.Open, title, null) { InitialDirectory = basePath.FullPath });
		return new DocumentPath(selectedPath, basePath.TargetID, null);
	}

	class WorkspaceTerminalContext : ISmartTerminalHost
	{
		TerminalIntegration _Owner;
		readonly DocumentPath _Document;
		IPageCollectionSource<CommonTerminalSettings> _SettingsSource;

		public override string ToString()
		{
			return Label;
		}

		public WorkspaceTerminalContext(TerminalIntegration owner, SelectionEventArgs.PathChangedEventArgs e)
		{
			// Created first, because every later step reaches it through the Terminal property.
			_Terminal = new ProjectLevelSmartTerminalContext(null);
			_Owner = owner;
			_Document = new DocumentPath(e.RootPath, null, null);
			_SettingsSource = owner._Controller.core.Workspace.GetPreferenceStore<CommonTerminalSettings>();
			// The handler is attached before the first Load, so updates from the settings store
			// reach this context from the start.
			_SettingsSource.AddHandler(OnSettingsChunk);
			Terminal.Settings = _SettingsSource?.Load();

			try
			{
				// With no state directory, or if reading the history file throws for any reason,
				// fresh preferences are used so the workspace still opens.
				if (e.StateDirectory != null)
					Terminal.LocalPreferences = ConfigSerializer.Load<SmartTerminalPreferences>(Path.Combine(e.StateDirectory, TerminalHistoryFileName), new Type[] { typeof(SmartTerminalPreferences) });
				else
					Terminal.LocalPreferences = new SmartTerminalPreferences();
			}
			catch (Exception)
			{
				Terminal.LocalPreferences = new SmartTerminalPreferences();
			}
		}

		readonly ProjectLevelSmartTerminalContext _Terminal;

		void OnSettingsChunk(IPageCollectionSource<CommonTerminalSettings> sender, ChunkEvent<CommonTerminalSettings> e)
		{
			// On an update chunk, the in-memory settings are copied over the incoming value, so
			// this context's settings take precedence.
			if (e is ChunkEvent<CommonTerminalSettings>.ChunkUpdate update)
				Terminal?.Settings?.CopyTo(update.NewValue);
		}

		public DocumentPath Document
		{
			get
			{
				return _Document;
			}
		}

		public ProjectLevelSmartTerminalContext Terminal
		{
			get
			{
				return _Terminal;
			}
		}

		public string Label
		{
			get
			{
				return "(workspace)";
			}
		}

		public event TypedEventHandler<ISmartTerminalHost, TerminalEventArgs2> ContextChanged;

		internal void SaveSettings(SelectionEventArgs.ValueChangedEventArgs e)
		{
			// Detaches the settings handler first. Nothing is saved when the event has no
			// directory name.
			_SettingsSource.RemoveHandler(OnSettingsChunk);
			string directory = e.Name;
			if (directory != null)
			{
				NotifyChanged();
				ProjectLevelSmartTerminalContext terminal = Terminal;
				if (terminal != null)
				{
					// Copies the in-memory settings into the store's loaded object, then writes
					// the history file. A write failure is reported through ErrorReporter rather
					// than thrown.
					Terminal?.Settings?.CopyTo(_SettingsSource.Load());
					try
					{
						ConfigSerializer.Save(terminal.LocalPreferences, Path.Combine(directory, TerminalHistoryFileName), new Type[] { typeof(SmartTerminalPreferences) });
					}
					catch (Exception ex)
					{
						ErrorReporter.ReportException(_Owner._Controller.core, ex, "failed to save terminal preferences");
					}
				}
			}
		}

		public void ApplyEnvironments(NamedEnvironment[] environments)
		{
			ProjectLevelSmartTerminalContext terminal = Terminal;
			// Creates settings on demand, so environments can be applied even if the store
			// returned none.
			if (terminal.Settings == null)
				terminal.Settings = new CommonTerminalSettings();

			Terminal.Settings.Environments = environments;
			// Raises ContextChanged with empty arguments, unlike NotifyChanged, which passes the
			// terminal context.
			ContextChanged?.Invoke(this, new TerminalEventArgs2.EmptyEventArgs());
		}

		public void Stop()
		{
			// Asks the controller to open the EnvironmentSets virtual document from this
			// integration's factory.
			_Owner._Controller.CreateVirtualDocument(new VirtualDocumentRequest.Global(_Owner._DocumentFactory.FactoryID, TerminalDocumentFactory.EnvironmentSetsName));
		}

		public void Start()
		{
		}

		public void Attach(ToggleOption option)
		{
			// Ignores the option and only tells listeners that the context changed.
			NotifyChanged();
		}

		public void NotifyChanged()
		{
			ContextChanged?.Invoke(this, new TerminalEventArgs2.ContextEventArgs(Terminal));
		}
	}

	public class FileNavigationCommandsImpl : StructuredEditingTargetBase<INavigablePhysicalFile>, ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
	{
		TerminalIntegration _Target;

		public FileNavigationCommandsImpl(TerminalIntegration target)
		{
			_Target = target;
		}

		[Command("File Tree", "Open Folder in Terminal")]
		public void OpenFolderInTerminal(CommandContext2 context)
		{
			// The command acts on a file, so the terminal is opened in the file's parent folder.
			INavigablePhysicalFile file = StructuredEditingTargetBase<INavigablePhysicalFile>.GetObject(context);
			_Target.ShowFolderInTerminal(context, file.FullPath.Parent());
		}
	}

	public class FolderNavigationCommandsImpl : StructuredEditingTargetBase<INavigablePhysicalFolder>, ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
	{
		TerminalIntegration _Target;

		public FolderNavigationCommandsImpl(TerminalIntegration target)
		{
			_Target = target;
		}

		[Command("File Tree", "Open in Terminal")]
		public void OpenInTerminal(CommandContext2 context)
		{
			INavigablePhysicalFolder folder = StructuredEditingTargetBase<INavigablePhysicalFolder>.GetObject(context);
			_Target.ShowFolderInTerminal(context, folder.FullPath);
		}
	}

	class TerminalDocumentFactory : DocumentHostBase, DocumentFactoryBase, IDocumentFactory
	{
		public const string EnvironmentSetsName = "EnvironmentSets";
		TerminalIntegration _Owner;

		public string FactoryID
		{
			get
			{
				return "com.dravidor.terminal";
			}
		}

		public TerminalDocumentFactory(TerminalIntegration owner)
			: base(owner._Controller.core.SystematicNode.AddChild("SmartTerminal", null))
		{
			_Owner = owner;
		}

		public IDocument OpenDocument(DocumentHost host, string name)
		{
			// EnvironmentSetsName is the only name this factory recognizes; any other name returns
			// null. Listeners are notified before the editor document is built.
			if (name == EnvironmentSetsName)
			{
				_Owner._WorkspaceContext?.NotifyChanged();
				return new EnvironmentSetsDocument(this, _Owner);
			}
			return null;
		}

		class EnvironmentSetsDocument : DocumentHostBase, IDocument, IFocusAware, IDisposable
		{
			readonly TerminalDocumentFactory _Factory;
			TerminalIntegration _Owner;
			EnvironmentManager _Environments;
			readonly object _Presenter;

			public EnvironmentSetsDocument(TerminalDocumentFactory factory, TerminalIntegration owner)
				: base(ErrorReporter.CreateChild(factory.SystematicNode, null))
			{
				_Factory = factory;
				_Owner = owner;
				// The manager starts from the workspace's current environments, which may be null
				// when no settings were loaded.
				_Environments = new EnvironmentManager(owner._WorkspaceContext.Terminal?.Settings?.Environments);
				_Environments.UnsavedChanged += OnUnsavedChanged;
				_Presenter = new EnvironmentSetEditor { Environments = _Environments };
			}

			public bool IsUnsaved
			{
				get
				{
					return _Environments.IsUnsaved;
				}
			}

			public string Title
			{
				get
				{
					return "Terminal Environment";
				}
			}

			public object EmbeddedPresenter
			{
				get
				{
					return _Presenter;
				}
			}

			public event ChangeEventHandler<IDocument> IsUnsavedChanged;

			public override void Dispose()
			{
			}

			public void Save()
			{
				// Pushes the edited environments into the workspace context; if no workspace is
				// open they are not applied. Marking saved afterwards clears IsUnsaved.
				_Owner._WorkspaceContext?.ApplyEnvironments(_Environments.ToNamedEnvironments());
				_Environments.MarkSaved();
			}

			public void OnFocusStateChanged(FocusState state)
			{
			}

			void OnUnsavedChanged(object sender, EventArgs e)
			{
				// Forwards the manager's unsaved-state changes as this document's
				// IsUnsavedChanged.
				IsUnsavedChanged?.Invoke(this, e);
			}
		}
	}

	/// <summary>
	/// Owns a pseudo-terminal process and its temporary script; Dispose releases the process first
	/// and then the script file.
	/// </summary>
	class TerminalSession : IStreamPair, IDisposable
	{
		PtyProcess _Process;
		readonly TemporaryFile _ScriptFile;
		readonly CommandLine2 _CommandLine;

		public TerminalSession(PtyProcess process, TemporaryFile scriptFile, CommandLine2 commandLine)
		{
			_Process = process;
			_ScriptFile = scriptFile;
			_CommandLine = commandLine;
		}

		public Stream Input
		{
			get
			{
				return _Process.InputStream;
			}
		}

		public Stream Output
		{
			get
			{
				return _Process.OutputStream;
			}
		}

		public CommandLine2 Data
		{
			get
			{
				return _CommandLine;
			}
		}

		public void Initialize(TerminalDimensions dimensions)
		{
			// PtyProcess.Resize takes columns before rows.
			_Process.Resize(dimensions.Columns, dimensions.Rows);
		}

		public void Dispose()
		{
			((IDisposable)_Process).Dispose();
			((IDisposable)_ScriptFile).Dispose();
		}

		public int? ReadLength(int timeout)
		{
			// Waits up to the timeout. Returns null if the process is still running, otherwise its
			// exit code.
			if (!_Process.WaitForExit(timeout))
				return null;
			return _Process.ExitCode;
		}
	}

	struct DocumentTarget
	{
		public readonly DocumentPath Path;
		public readonly bool IsEnabled;

		public DocumentTarget(DocumentPath path, bool isEnabled)
		{
			Path = path;
			IsEnabled = isEnabled;
		}
	}
}
