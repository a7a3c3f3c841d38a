/*
 * Drives the terminal tool window's model: it tracks the selected project, keeps directory and
 * command history, holds environment sets and handles what is typed on the command line. Changing
 * the selected project calls ApplyProjectSettings, which rebuilds _History, the history dropdowns
 * and the environment list from that project's context. ProcessCommand handles "cd" and
 * "set"/"export" itself by updating the current directory or environment. Any other command runs
 * through _Target in the background. EnableCommandEditor is switched off before a command is
 * launched, and other members check it before they edit the line or change folders. IsVisible lets
 * project-list refreshes be deferred until the window is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Dravidor.Core.Tools;
using GardaTec.Search;
using DravidorDevTools;
using DravidorDevTools.Commands;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Terminal;
using System;
using System.Linq;

namespace GardaTec.Terminal
{
	public partial class SmartTerminalToolWindow : UserControl
	{
		public partial class ModelImpl : Dravidor.Core.Tools.NotifyPropertyChangedImpl, IPortableToolWindow, IPortableToolWindowEx, IDisposable, IInteractiveElementWithBusinessLogic, IFocusable
		{
			/// <summary>
			/// ProcessCommand clears EnableCommandEditor before it launches a command, so this
			/// throws while that command is in progress.
			/// </summary>
			private void EnsureCommandIsNotRunning()
			{
				if (!EnableCommandEditor) throw new Exception("The terminal is running another command");
			}

			private void OnDocumentEdited(IPortableDocumentEx? sender, PortableDocumentEditedEventArgs e)
			{
				// Only committed changes reopen completion, and only when no popup is already
				// visible and the line is not empty.
				if (e.SmartChange is CommittedSmartChange && EnableAggressiveCompletion)
				{
					if (_CompletionSession?.IsVisible != true && !_InnerDocument.IsEmpty())
						ShowCompletionPopup(true);
				}
			}

			#region Tabs
			public SmartTerminalProject[]? Projects
			{
				get => _Projects;
				set
				{
					_Projects = value;
					// HasMultipleProjects is derived from the array length, so it is raised along
					// with Projects.
					OnPropertyChanged(nameof(Projects));
					OnPropertyChanged(nameof(HasMultipleProjects));
				}
			}

			public SmartTerminalProject? SelectedProject
			{
				get => _SelectedProject;
				set
				{
					// The old project is set back to Active and unsubscribed before the swap, so
					// its later events are dropped. ApplyProjectSettings then rebuilds the history
					// and environments, even when the new value is null.
					_SelectedProject?.Set(TerminalObjectState.Active);
					if (_SelectedProject != null)
						_SelectedProject.TerminalProjectEvent -= _SelectedProject_TerminalProjectEvent;
					_SelectedProject = value;
					if (_SelectedProject != null)
						_SelectedProject.TerminalProjectEvent += _SelectedProject_TerminalProjectEvent;
					OnPropertyChanged(nameof(SelectedProject));
					ApplyProjectSettings();
				}
			}

			private void _SelectedProject_TerminalProjectEvent(SmartTerminalProject sender, SmartTerminalProjectEvent e)
			{
				// The sender check also discards events from a project that is no longer selected.
				if (sender != _SelectedProject)
					return;
				//When this terminal is closed and another terminal is restarted, we may get an old event that we don't want to store.
				if (e is SmartTerminalProjectEvent.SaveStateRequested sp && _History!=null)
				{
					sp.Context.LocalPreferences = _History.ExportPreferences(CurrentDirectory);
					sp.Context.LocalPreferences.SelectedEnvironmentSet = SelectedEnvironmentSet?.Environment.Name;
					// Only wrappers with ShouldExport are saved. Settings environments are wrapped
					// with true and built-in ones with false, so built-ins never go back into
					// settings.
					sp.Context.Settings = new(){
						Environments=EnvironmentSets?.Where(i => i.ShouldExport).Select(m => m.Environment).ToArray()
					};
				}
				else if (e is SmartTerminalProjectEvent.SettingsChanged)
					ApplyProjectSettings();
			}

			/// <summary>
			/// False when the array is null or holds zero or one project.
			/// </summary>
			public bool HasMultipleProjects => _Projects?.Length > 1;
			#endregion
			private void _Target_SmartTerminalEvent(object sender, SmartTerminalTargetEvent? e)
			{
				if (e is SmartTerminalTargetEvent.ProjectListChanged)
					UpdateProjectList();
			}

			private void UpdateProjectList()
			{
				if (!IsVisible)
				{
					//If the dropdown is dropped, defer the update until the submenu closes. Otherwise, it will be hidden
					_ProjectListUpdatePending = true;
					return;
				}
				_ProjectListUpdatePending = false;
				// The current selection's UniqueID is remembered so it survives the refresh.
				// Example: B is selected and the list becomes [A, C], so B is not found and A, the
				// first project, is chosen. An empty or null list selects null.
				if (SelectedProject != null)
					_LastMatchedSelection = SelectedProject.UniqueID;
				Projects = _Target.Projects;
				var selection = Projects?.FirstOrDefault(p => p.UniqueID == _LastMatchedSelection) ?? Projects?.FirstOrDefault();
				SelectedProject = selection;
			}

			private void ApplyProjectSettings()
			{
				var info = _SelectedProject?.Context;
				// A fresh history object is built on every project change from that project's
				// saved preferences, and the handlers below are attached to it.
				_History = new(info?.LocalPreferences);

				// Moving through directory history passes updateHistory=false, so a history step
				// does not push a new entry.
				_History.Directories.SelectionChanged += (_,_) => SetCurrentDirectory(_History.Directories.SelectedEntry?.Path ?? default, false);
				// EntryRequested supplies the entry when AddCurrentEntry is called, taking a
				// snapshot of the current directory and time.
				_History.Directories.EntryRequested += (_, e) => e.Entry = new()
				{
					Path = CurrentDirectory,
					Timestamp = DateTime.Now,
				};
				_History.Directories.Load();
				
				// A valid current directory is kept across project switches. Only an invalid one
				// falls back to the project default or the home directory.
				if (!CurrentDirectory.IsValid)
					SetCurrentDirectory(_SelectedProject?.DefaultDirectory ?? new(GetHomeDirectory()), true);
				
				_History.Commands.SelectionChanged += (_,_) => ReplaceCommandLine(_History.Commands.SelectedEntry?.CommandLine);
				_History.Commands.EntryRequested += (_, e) => e.Entry = new()
				{
					CommandLine = _InnerDocument.GetText(),
					WorkingDirectory = CurrentDirectory,
					Timestamp = DateTime.Now,
				};
				_History.Commands.Load();

				DirectoryDropDown.AttachInnerModel(_History.Directories, info?.BuiltInArtifacts?.OfType<SmartTerminalPreferences.DirectoryHistoryEntry>());
				CommandDropDown.AttachInnerModel(_History.Commands, info?.BuiltInArtifacts?.OfType<SmartTerminalPreferences.CommandHistoryEntry>());
				
				// The resulting order is built-ins first, in their own order through cnt, then
				// settings environments, then _DefaultEnv. Example: built-ins X, Y and setting S
				// give [X, Y, S, Default].
				var envs = (info?.Settings?.Environments ?? Array.Empty<NamedEnvironment>()).Select(env => new EnvironmentWrapper(env, true)).ToList();
				
				// Any custom environment belonged to the previous list, so it is dropped here.
				_CustomEnv = null;
				int cnt = 0;
				foreach (var ev in info?.BuiltInArtifacts?.OfType<ProjectLevelSmartTerminalContext.NamedEnvironmentWithIcon>() ?? Array.Empty<ProjectLevelSmartTerminalContext.NamedEnvironmentWithIcon>())
					envs.Insert(cnt++, new EnvironmentWrapper(ev, false));
				envs.Add(_DefaultEnv);
				
				EnvironmentSets = envs.ToArray();
				var selectedSet = info?.LocalPreferences?.SelectedEnvironmentSet;
				SelectedEnvironmentSet = null;
				// The saved name picks the selection. If that name is missing, the first entry is
				// used, which is a built-in when one exists.
				SelectedEnvironmentSet = EnvironmentSets.FirstOrDefault(set => set.Environment.Name == selectedSet) ?? envs.FirstOrDefault() ?? EnvironmentSets.FirstOrDefault();
				
				// These are raised after _History was replaced, so bindings read the new history
				// contexts.
				OnPropertyChanged(nameof(DirectoryHistory));
				OnPropertyChanged(nameof(CommandHistory));
			}

			public string Name => "Terminal";
			public object Icon => PortableToolWindowType.Terminal;
			public object Control => _Control;
			public SystematicNode? SystematicNode { get; }

			public event EventHandler? TitleChanged;
			public event EventHandler? RequestActivation;
			public event EventHandler? RequestClose;
			public void ClearConsole() => TerminalBackend.Clear();

			public DocumentPath CurrentDirectory
			{
				get => _CurrentDirectory;
				set => SetCurrentDirectory(value, true);
			}

			private void SetCurrentDirectory(DocumentPath path, bool updateHistory)
			{
				// updateHistory=true records a history entry and marks preferences dirty. The
				// dropdown title shows only the last path component.
				_CurrentDirectory = path;
				OnPropertyChanged(nameof(CurrentDirectory));
				OnPropertyChanged(nameof(DirectorySuffix));
				if (updateHistory)
				{
					_History?.Directories.AddCurrentEntry(false);
					MarkPreferencesDirty();
				}
				DirectoryContents.UpdateDirectory(path);
				DirectoryDropDown.Title = PathTools.GetFileName(path.FullPath);
			}

			public string? DirectorySuffix => SmartTerminalPathHelper.GetDirectorySuffix(_Target, CurrentDirectory);

			public void GoToFolder(DocumentPath folder)
			{
				if (!EnableCommandEditor)
					throw new Exception("The terminal is currently running a command");
				SetCurrentDirectory(folder, true);
			}

			public PortableDocument CommandLineDocument { get; }

			public void InsertCommandLineChunk(string item)
			{
				// Inserts only while editing is enabled and the caret is on the first line.
				// Example: line "ls" with the caret at 2 and item "My Docs" gives `ls "My Docs"`.
				// The item is quoted because it has a space, and a separator is added because 's'
				// is not whitespace.
				if (!EnableCommandEditor)
					return;
				try
				{
					var prompt = _InnerDocument.GetLines(false).FirstOrDefault();
					var editPoint = CommandLineDocument.GetSelection().GetStart();
					if (prompt == null || editPoint.Line != 0)
						return;
					if (item.Contains(" "))
						item = $"\"{item}\"";
					if (editPoint.CharOffset > 0 && !char.IsWhiteSpace(prompt[editPoint.CharOffset - 1]))
						item = " " + item;
					// Any exception from reading or editing the line is swallowed, so the
					// insertion just does nothing.
					_InnerDocument.ApplyEdits(null, new[] { new PortableDocumentEdit(SourceRange.MakeEmpty(editPoint), item, PortableDocumentEditFlags.None) });
				}
				catch
				{
				}
			}

			public void Dispose()
			{
				// The project is captured first because setting SelectedProject to null puts the
				// old project back to Active. Closed is applied afterwards so it is the final
				// state.
				var project = _SelectedProject;
				_Target.SmartTerminalEvent -= _Target_SmartTerminalEvent;
				SelectedProject = null;
				project?.Set(TerminalObjectState.Closed);
				TerminalBackend.Dispose();
				DirectoryContents.Dispose();
			}


			public void OnFocusStateChanged(IUIElementEx elem) { }
			public PortableTerminalControl TerminalBackend { get; }

			public bool EnableCommandEditor
			{
				get => _EnableCommandEditor;
				set
				{
					if (value == _EnableCommandEditor)
						return;
					// Focus is read from the side being switched off, and it is moved only if the
					// user was focused there.
					var focus = _EnableCommandEditor ? _Control.txtCommandLine.IsKeyboardFocusWithin : _Control.txtTerminal.IsKeyboardFocusWithin;
					// The directory listing is hidden while a command runs and shown again when
					// editing is re-enabled.
					DirectoryContents.IsTemporarilyHidden = !value;
					_EnableCommandEditor = value;
					OnPropertyChanged(nameof(EnableCommandEditor));
					if (focus)
					{
						if (value)
							_Control.txtCommandLine.FocusOnTextArea();
						else
							_Control.txtTerminal.FocusOnTextArea();
					}
				}
			}

			public IHistoryContext? DirectoryHistory => _History?.Directories;
			public IHistoryContext? CommandHistory => _History?.Commands;
			public void ReplaceCommandLine(string? cmdLine) => _InnerDocument.ApplyEdits(null, new[] { PortableDocumentEdit.ReplaceAll(cmdLine, PortableDocumentEditFlags.None) });

			public bool IsVisible
			{
				get => _IsVisible;
				set
				{
					_IsVisible = value;
					// A project-list refresh deferred by UpdateProjectList runs once the window
					// becomes visible.
					if (value && _ProjectListUpdatePending)
						UpdateProjectList();
				}
			}


			public void EditEnvironmentSets() => _SelectedProject?.EditProjectContextInBackend();

			public bool IsCompletionActive => _CompletionSession?.IsVisible ?? false;
			
			public void ShowCompletionPopup(bool forceShow = false)
			{
				// A visible popup is left alone. Otherwise the old session is disposed and a new
				// one is built for the current directory and environment.
				if (_CompletionSession?.IsVisible == true)
					return;

				DisposableExtensions.Dispose(ref _CompletionSession);

				var fileSource = _Target.GetFileSource(CurrentDirectory);
				// No session is created when the target has no file source for the directory.
				if (fileSource != null)
				{
					// Hiding Windows executable extensions defaults to true when the global
					// preferences or value are missing.
					var hideExtensions = ((PreferenceSlot<GlobalSmartTerminalPreferences>)_Target.GlobalPreferences)?.Value?.HideWindowsExecutableExtensions;
					_CompletionSession = new CompletionSession(_Control.txtCommandLine, fileSource, CommandLineDocument, _GUIService.GetAsyncUI(), _CurrentDirectory, SelectedEnvironmentSet?.Environment, forceShow, hideExtensions ?? true);
					_CompletionSession.ActivityChanged += m =>
					{
						// Cancelling leaves the popup closed; editing restarts completion with
						// forceShow, which keeps the popup open while aggressive completion is
						// enabled and the line is not empty.
						if (m == CompletionSessionActivity.Cancelled)
							return;
						else if (m == CompletionSessionActivity.Modified)
						{
							if (EnableAggressiveCompletion && !_InnerDocument.IsEmpty())
								ShowCompletionPopup(true);
						}
					};
					_CompletionSession.Start();
				}
			}

			public void ProcessCommand(CommandLineEditor.SpecialCommandEventArgs e)
			{
				// While the popup is visible, every command except Execute is ignored here.
				if (_CompletionSession?.IsVisible == true && e.Command != CommandLineEditor.CommandLineEditorCommand.Execute)
					return;
				if (e.Command == CommandLineEditor.CommandLineEditorCommand.Execute)
				{
					_CompletionSession?.Cancel();
					string cmd = _InnerDocument.GetText();
					if (cmd == "")
						return;

					if (cmd.StartsWith("cd "))
					{
						// "cd" is handled locally: spaces and quotes are trimmed, a leading "~"
						// becomes the home directory, and the path is resolved relative to the
						// current one. Example: "cd ~/src" becomes home + "/src". A bare "cd" does
						// not match, because a trailing space is required.
						var rawPath = cmd.Substring(3).Trim(' ', '\"', '\'');
						if (rawPath.StartsWith("~"))
							rawPath = GetHomeDirectory() + rawPath.Substring(1);

						var target = _Target;
						DocumentPath current = CurrentDirectory;
						var path = target.ResolvePath(current.CombineWithComponent(rawPath));
						SetCurrentDirectory(path, true);
						ReplaceCommandLine("");
					}
					else if (IsSetEnvCommand(cmd, out var env))
					{
						// Setting a variable changes the selected environment without running
						// anything.
						UpdateEnvironment(env);
						ReplaceCommandLine("");
					}
					else
					{
						var termSize = _Control.txtTerminal.TerminalSize;
						var request = new SystemCommandExecutionRequest(new NamedCommandData(cmd, CurrentDirectory, (ModifiedEnvirionment?)SelectedEnvironmentSet?.Environment), termSize);

						// Editing is disabled before launch. In this method it is re-enabled only
						// when execution fails. On success, the command is recorded in history and
						// the result goes to the terminal backend.
						EnableCommandEditor = false;

						if (GUIService.Locate(_Control, false) == null)
							throw new Exception("Missing GUI service");

						_GUIService.GetAsyncUI().RunBackgroundTaskWithInvokedCompleter<SystemCommandExecutionResult>(_ => _Target.ExecuteCommand(request), (s, r, ex) =>
							{
								if (ex != null)
								{
									GUIService.ReportError(_Control, ex);
									EnableCommandEditor = true;
								}
								else
								{
									_History!.Commands.AddCurrentEntry(true);
									MarkPreferencesDirty();
									TerminalBackend.RunCommand(r!);
								}
							}, null
						);
					}
				}
				else if (e.Command == CommandLineEditor.CommandLineEditorCommand.ClearInput)
					ReplaceCommandLine("");
				else if (e.Command == CommandLineEditor.CommandLineEditorCommand.NextCommand || e.Command == CommandLineEditor.CommandLineEditorCommand.PreviousCommand)
					_History!.Commands.Navigate(e.Command == CommandLineEditor.CommandLineEditorCommand.PreviousCommand);
			}

			private void UpdateEnvironment(ModifiedEnvirionment.Record entry)
			{
				// Sets that are not exportable, meaning built-ins and the default, are not
				// modified. Changes go to a single "Custom env" wrapper that is created lazily and
				// appended to EnvironmentSets once.
				var record = _SelectedEnvironmentSet;
				if (!(record?.ShouldExport == true)) //Built-in environment
				{
					record = _CustomEnv ??= new EnvironmentWrapper(new NamedEnvironment { Name = "Custom env" }, true);
					if (EnvironmentSets == null || !EnvironmentSets.Contains(_CustomEnv))
						EnvironmentSets = EnvironmentSets.EnsureNotNull().AppendSlow(_CustomEnv).ToArray();
				}
				var existingRecords = ((ModifiedEnvirionment)record!.Environment!).Records.Where(e => e.VariableName == entry.VariableName).ToArray();

				// A value that refers to its own variable is expanded from the existing records.
				// Example: with PATH=/a, "export PATH=$PATH:/b" stores "/a:/b". All old records
				// for that name are then replaced by the new one.
				if (entry.Value?.Contains("$") == true || entry.Value?.Contains("%") == true)
				{
					var k = "%" + entry.VariableName + "%";
					var k2 = "$" + entry.VariableName;
					foreach (var e in existingRecords.Reverse())
					{
						entry.Value = entry.Value.Replace(k, e.Value);
						entry.Value = entry.Value.Replace(k2, e.Value);
					}
				}
				((ModifiedEnvirionment)record!.Environment!).Records.RemoveAll(aa => aa.VariableName == entry.VariableName);
				((ModifiedEnvirionment)record!.Environment!).Records.Add(entry);
				if (SelectedEnvironmentSet != record)
					SelectedEnvironmentSet = record;
			}

			private string GetHomeDirectory()
			{
				return Environment.GetEnvironmentVariable(PlatformInfo.CurrentPlatform == HostPlatform.Windows ? "USERPROFILE" : "HOME");
			}

			public bool IsSetEnvCommand(string cmd, out ModifiedEnvirionment.Record? entry)
			{
				entry = null;
				// On Windows only "set " matches, ignoring case. Elsewhere "set " or "export "
				// matches, with case counting.
				if (PlatformInfo.CurrentPlatform == HostPlatform.Windows)
				{
					if (!cmd.StartsWith("set ", StringComparison.OrdinalIgnoreCase))
						return false;
				}
				else
				{
					if (!cmd.StartsWith("set ") && !cmd.StartsWith("export "))
						return false;
				}
				// The text is split at the first space and then at the first '='. Example: "export
				// FOO = bar" gives name FOO and value bar. A line with no '=' is not treated as a
				// set command.
				var idx = cmd.IndexOf(' ');
				cmd = cmd.Substring(idx).Trim();
				idx = cmd.IndexOf('=');
				if (idx < 0)
					return false;
				entry = new ModifiedEnvirionment.Record
				{
					VariableName = cmd.Substring(0, idx).Trim(),
					Value = cmd.Substring(idx + 1).Trim(),
				};
				return true;
			}

			public void NavigateDirectory(ModelImpl.NavigationCommand command)
			{
				switch (command)
				{
					case ModelImpl.NavigationCommand.PreviousDirectory:
						// Back and forward change the history selection, whose handler updates the
						// directory without adding entries.
						if (_History!.Directories.CanGoBack)
						{
							_History.Directories.Navigate(true);
							return;
						}
						break;
					case ModelImpl.NavigationCommand.NextDirectory:
						if (_History!.Directories.CanGoForward)
						{
							_History.Directories.Navigate(false);
							return;
						}
						break;
					case ModelImpl.NavigationCommand.Up:
						var parent = CurrentDirectory.Parent();
						// Stops at the top, when Parent returns the same path or an invalid one.
						if (parent != CurrentDirectory && parent.IsValid)
						{
							SetCurrentDirectory(parent, true);
							return;
						}
						break;
					case ModelImpl.NavigationCommand.Root:
						var path = CurrentDirectory;
						// A drive-letter path keeps its first three characters, so "D:\work\x"
						// becomes "D:\". Any other path goes to "/".
						if (path.IsValid && path.FullPath.Length >= 2 /* Handle C:\ */ && path.FullPath[1] == ':')
						{
							SetCurrentDirectory(new(path.FullPath.Substring(0, 3), path.TargetID), true);
						}
						else
							SetCurrentDirectory(new("/", CurrentDirectory.TargetID), true);
						break;
				}
			}

			#region Directory completion
			public void InsertRelativePath(DocumentPath path)
			{
				// The path is made relative to the current directory and inserted only if that
				// gives a non-empty result.
				string? relPath = PathDisplayProcessor.TryMakeLocalPath(CurrentDirectory.FullPath, path.FullPath, PathDisplayProcessor.PathDisplayStyle.WithinComponent, PathSemanticsFlags.VisualString);
				if (!string.IsNullOrEmpty(relPath))
					InsertCommandLineChunk(relPath);
			}

			public void ExecuteItem(PortableSmartTerminalSuggestion item)
			{
				if (item == null)
					return;

				// Directory suggestions change the current directory, file suggestions are
				// inserted into the line, and other kinds are ignored.
				if (item.Kind == SmartTerminalSuggestionKind.Directory)
				{
					DocumentPath newDirectory = CurrentDirectory.CombineWithComponent(item.Text);
					newDirectory = _Target.ResolvePath(newDirectory);
					SetCurrentDirectory(newDirectory, true);
				}
				else if (item.Kind == SmartTerminalSuggestionKind.File)
				{
					InsertCommandLineChunk(item.Text);
				}
			}

			public bool ProcessNavigationKey(KeyEventArgs ev, bool cycleThroughGroups)
			{
				var key = EventUtilities.ChangePhysicalToLogicalCursorKey(ev);
				// Direction keys go to the directory listing first and Enter runs its selected
				// item. False is returned so the caller can handle any other key.
				if (DirectoryContents.ProcessDirectionKey(key, cycleThroughGroups))
				{
					ev.Handled = true;
					return true;
				}
				if (key.KeyCode == Dravidor.ObjectSystem.Keyboard.PortableKeyCode.Enter)
				{
					ExecuteItem(DirectoryContents.SelectedItem);
					ev.Handled = true;
					return true;
				}
				return false;
			}
			#endregion
		}
	}
}
