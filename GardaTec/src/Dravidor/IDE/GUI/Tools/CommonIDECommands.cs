/*
 * Backs the IDE's File menu plus file-tree and project toolbar commands. The constructor registers
 * four nested targets on the core node and one on the workspace node. The nested file-tree targets
 * hold the outer instance and call back into it for shared steps such as project creation and
 * folder adding. Opening a workspace file or folder goes through OpenSpecificWorkspace, which
 * confirms pending changes first, then revalidates the startup project and opens any tutorial.
 * Project creation and import list components from the build core, show a dialog, apply the chosen
 * wizard, then save settings and the workspace.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using GardaTec.Dialogs;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Documents;
using Dravidor.IDE.Framework;
using Dravidor.IDE.GUI.Auxiliary;
using Dravidor.IDE.GUI.DialogWindows;
using Dravidor.IDE.GUI.PseudoDocuments;
using Dravidor.IDE.Interfaces.ProjectSystem;
using Dravidor.ObjectSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Dravidor.IDE.GUI.Tools
{
    [CommandGroup("File", Name = "_File")]
    public partial class CommonIDECommands : ISystematicCommandTargetWithNewCommands
    {
        /// <summary>
        /// Shared with the nested file-tree command classes, which reach it through their _Commands
        /// reference.
        /// </summary>
        MainController _IDE;
        WorkspaceCommands _WorkspaceCommands;

        /// <summary>
        /// Callbacks for the New Project window. They preselect the template chosen last time, read
        /// from the same preference store that DoCreateNewProject updates.
        /// </summary>
        class LocalProjectItemWindowCallbacks : ProjectItemCallbacks, AddNewProjectItemWindow.INewProjectWindowItemCallbacks2
        {
            PreferenceStore<CommonIDEPreferences> _Preferences;
            public LocalProjectItemWindowCallbacks(ErrorReporter2 host, PreferenceStore<CommonIDEPreferences> preferences) : base(host) { _Preferences = preferences; }

            /// <summary>
            /// Compares names with exact, case-sensitive equality against LastUsedNewProjectType.
            /// Returns the first match, or null when no item has that name.
            /// </summary>
            public AddNewProjectItemWindow.Item GetInitialSelection(AddNewProjectItemWindow.Item[] items)
            {
                return items.FirstOrDefault(e => e.Name == _Preferences.Value.LastUsedNewProjectType);
            }
        }

        /// <summary>
        /// Adds a project to the current workspace without resetting it, then saves the workspace.
        /// If the browse dialog is cancelled, BrowseForProjectFile throws
        /// OperationCanceledException before anything is opened or saved.
        /// </summary>
        void AddExistingProjectToWorkspace(CommandContext2 target)
        {
            var projectFile = BrowseForProjectFile();
            var loc = new DocumentPath(projectFile, null);
            _IDE.core.workspace.OpenProject(null, loc, true, null);
            _IDE.core.workspace.SaveWorkspace();
        }


        /// <summary>
        /// Returns silently when the folder dialog yields null or FindComponent finds nothing under
        /// "builtin:folder". Otherwise it opens the directory as a project, with that component as
        /// the template.
        /// </summary>
        public void AddFolderToWorkspace(CommandContext2 target)
        {
            var directory = SelectFolderForOpening();
            if (directory == null)
                return;

            var template = _IDE.core.Build.FindComponent<ProjectBuildContext, IDocumentContainer>("builtin:folder");
            if (template == null)
                return;

            _IDE.core.workspace.OpenProject(template, new DocumentPath(directory, null), true, null);
        }

        /// <summary>
        /// The four nested targets receive this instance and go on the core node.
        /// ProjectGUICommands goes on the workspace node and takes the controller directly.
        /// </summary>
        public CommonIDECommands(MainController ide)
        {
            _IDE = ide;
            _WorkspaceCommands = new WorkspaceCommands(this);
            ErrorReporter.RegisterCommandTarget(_IDE.core.SystematicNode, new WorkspaceCommands(this), CommandFlags.None);
            ErrorReporter.RegisterCommandTarget(_IDE.core.SystematicNode, new NewFileSinkCommands(this), CommandFlags.None);
            ErrorReporter.RegisterCommandTarget(_IDE.core.SystematicNode, new EditablePhysicalItemCommands(this), CommandFlags.None);
            ErrorReporter.RegisterCommandTarget(_IDE.core.SystematicNode, new ProjectNodeCommands(this), CommandFlags.None);
            ErrorReporter.RegisterCommandTarget(_IDE.core.workspace.SystematicNode, new ProjectGUICommands(_IDE), CommandFlags.None);
        }

        [VisibleCommand("E_xit")]
        public void Exit(CommandContext2 target)
        {
            _IDE.Start();
        }

        /// <summary>
        /// Callers treat a null result as no selection. AddFolderToWorkspace returns on it, and
        /// OpenFolderAsWorkspace hands it to OpenSpecificWorkspace, which ignores null.
        /// </summary>
        private string SelectFolderForOpening()
        {
            const string chooseDirectory = "Open folder as a workspace";
            return WpfCommonDialogs.SelectFolder(chooseDirectory, null);
        }

        [VisibleCommand("_Open/F_older", UseOriginalMethodName = true)]
        public void OpenFolderAsWorkspace(CommandContext2 target)
        {
            var directory = SelectFolderForOpening();
            OpenSpecificWorkspace(directory, true);
        }

        [VisibleCommand("_Open/_File", UseOriginalMethodName = true, ToolbarItemPath = "Open File")]
        public void OpenFile(CommandContext2 target)
        {
            string fileName = WpfCommonDialogs.SelectFile(new FileDialogOptions(FileDialogType.Open, "Open file", null));

            // A null file name leaves the command without effect.
            if (fileName != null)
                _IDE.OpenDocument2(new DocumentPath(fileName, null), null, OpenOptions.None);
        }

        [VisibleCommand("_New/_File", UseOriginalMethodName = true)]
        public void NewFile(CommandContext2 context)
        {
            var extension = _IDE.core.activeDocument.Value as IDockableDocumentView;
            // The active view's document path anchors the new file. Its extension forms the
            // suggested name: if Extension yields ".c", the lookup receives "Noname.c". With no
            // active document view, an empty DocumentPath is used.
            var anchor = (extension?.DocumentObject?.FullPath ?? new DocumentPath());

            var basePath = _IDE.core.GetBaseDirectoryForProjectBrowserCommands("Noname" + anchor.Extension, anchor);
            // An invalid base path ends the command before any dialog appears. The dialog then
            // starts from basePath.FileName, and a null result skips opening.
            if (!basePath.IsValid)
                return;

            var fileName = NewFileDialog.Run(_IDE.Owner, basePath.FileName);
            if (fileName != null)
            {
                _IDE.OpenDocument2(new DocumentPath(fileName, basePath.TargetID), null, OpenOptions.Activate | OpenOptions.Silent);
            }
        }

        [VisibleCommand("_Open/_Workspace", UseOriginalMethodName = true)]
        public void OpenWorkspace(CommandContext2 target)
        {
            // The filter limits the dialog to .sysworkspace files. A null result is passed on and
            // ignored by OpenSpecificWorkspace.
            string fileName = WpfCommonDialogs.SelectFile(new FileDialogOptions(FileDialogType.Open, "Open Workspace", "Dravidor Workspace Files|*.sysworkspace"));
            OpenSpecificWorkspace(fileName, false);
        }

        [VisibleCommand("_Open/_Project", UseOriginalMethodName = true)]
        public void OpenProject(CommandContext2 target)
        {
            // BrowseForProjectFile throws on cancel instead of returning null, so
            // OpenSpecificProject never receives null from here.
            string fileName = BrowseForProjectFile();
            OpenSpecificProject(fileName);
        }

        /// <summary>
        /// Unlike the other dialog helpers here, it signals cancellation by throwing
        /// OperationCanceledException. Both callers therefore stop before they touch the workspace.
        /// </summary>
        string BrowseForProjectFile()
        {
            string fileName = WpfCommonDialogs.SelectFile(new FileDialogOptions(FileDialogType.Open, "Open Project", "All files|*.*"));
            if (fileName == null)
                throw new OperationCanceledException();
            return fileName;
        }

        /// <summary>
        /// A null path returns at once, so callers may pass a dialog result unchecked. Pending
        /// changes are confirmed before the workspace is replaced, and ignoreMissingProjects is
        /// passed through unchanged.
        /// </summary>
        public void OpenSpecificWorkspace(string path, bool isFolder, bool ignoreMissingProjects=false)
        {
            if (path == null)
                return;

            _IDE.ConfirmSaveChanges(null);
            if (isFolder)
                _IDE.core.workspace.OpenWorkspaceFile(path, ignoreMissingProjects);
            else
                _IDE.core.workspace.OpenWorkspaceFolder(path, ignoreMissingProjects);

            // Only when the active document is a DocumentPresenter is the startup project
            // revalidated against that document's path and owning project.
            if (_IDE.core.activeDocument.Value is DocumentPresenter od)
                _IDE.core.workspace.ViewManager.RevalidateStartupProject(od.DocumentObject.FullPath, od.DocumentObject.OwningProject);

            // A workspace that carries a tutorial has it opened right after loading.
            if (_IDE.core.workspace.Tutorial != null)
                _IDE.OpenTutorial(_IDE.core.workspace.Tutorial);
        }

        [VisibleCommand("Save A_ll", ToolbarItemPath = "Save All")]
        public void SaveAll(CommandContext2 target)
        {
            // Failures are collected rather than rethrown at once, so one document that fails to
            // save does not stop the rest.
            List<Exception> exceptions = new List<Exception>();
            foreach (var d in _IDE.core.documents.AllDocuments)
                if (d.IsUnsaved)
                {
                    try
                    {
                        _IDE.SaveDocument(d);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(ex);
                    }
                }

            // Second pass over the other unsaved entries the controller reports, using the same
            // error collection.
            foreach (var s in _IDE.GetUnsavedEntries(false))
            {
                try
                {
                    s.Save();
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }

            // Exactly one failure is rethrown wrapped in TargetInvocationException, and two or
            // more go into one AggregateException. With none, the method returns normally.
            if (exceptions.Count == 1)
                throw new TargetInvocationException(exceptions[0]);
            if (exceptions.Count > 0)
                throw new AggregateException(exceptions.ToArray());
        }

        /// <summary>
        /// Calls ResetWorkspace with false, whereas the create and import commands pass true.
        /// </summary>
        public void TEST_CloseWorkspaceWithoutSaving()
        {
            _IDE.ResetWorkspace(false);
        }

        [VisibleCommand("_New/_Project", UseOriginalMethodName = true, ToolbarItemPath = "New Project")]
        public void CreateNewProject(CommandContext2 target)
        {
            // Passing false makes DoCreateNewProject reset the current workspace before creating
            // the project.
            DoCreateNewProject(false);
        }

        /// <summary>
        /// When addToCurrentWorkspace is false, the workspace is reset first.
        /// WorkspaceCommands.AddNewProject passes true to keep the current workspace.
        /// </summary>
        private void DoCreateNewProject(bool addToCurrentWorkspace)
        {
            if (!addToCurrentWorkspace)
                _IDE.ResetWorkspace(true);

            // One EmptyContext is shared by every component's Create call. Each created presenter
            // becomes a dialog item with Title as name, Subtitle as file-name base, itself as Tag,
            // and an icon looked up from its Kind.
            var pctx = new EmptyContext();
            var projects = new List<AddNewProjectItemWindow.Item>();
            foreach (var p in _IDE.core.Build.EnumerateComponents<EmptyContext, IStatusPresenter>(false))
            {
                var pt = p.Create(pctx);
                projects.Add(new AddNewProjectItemWindow.Item { Name = pt.Title, FileNameBase = pt.Subtitle, Tag = pt, Type = AddNewProjectItemWindow.ItemType.Custom, CustomIconSource = _IDE.Owner.IconLoader.GetIconForEnum(pt.Kind).WPFImageSource });
            }

            var prefs = _IDE.core.PreferencesFile.GetPreferences<CommonIDEPreferences>();

            // The starting location is the saved NewProjectLocation or, when none is stored, a
            // "projects" folder under the user profile directory.
            var r = AddNewProjectItemWindow.Run(_IDE.Owner, projects.ToArray(), prefs.Value.NewProjectLocation ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "projects"), new LocalProjectItemWindowCallbacks(_IDE.Owner, prefs), "New Project");
            // Preferences are written only when the chosen location or template differs from the
            // stored one. MarkUnsaved before each assignment flags the store, so TrySaveIfDirty
            // writes it.
            if (r.Location != prefs.Value.NewProjectLocation || r.Item?.Name != prefs.Value.LastUsedNewProjectType)
            {
                prefs.MarkUnsaved().NewProjectLocation = r.Location;
                prefs.MarkUnsaved().LastUsedNewProjectType = r.Item?.Name;
                prefs.TrySaveIfDirty();
            }

            // The chosen item's Tag holds the presenter created above, and anything else throws.
            // Apply receives the chosen location and final name, after which settings and the
            // workspace are saved.
            var resultingIn = r.Item.Tag as IStatusPresenter ?? throw new Exception("Missing project wizard");
            resultingIn.Apply(_IDE.hostCommandTarget, new DocumentOpenRequest(new DocumentPath(r.Location), r.FinalName, false));
            _IDE.core.SaveSettings();
            _IDE.core.workspace.SaveWorkspace();
        }

        [VisibleCommand("_Import a Project...", UseOriginalMethodName = true)]
        public void ImportProject(CommandContext2 target)
        {
            // The reset runs before the dialog, so it has already taken effect if the import is
            // then cancelled.
            _IDE.ResetWorkspace(true);
            var pctx = new EmptyContext();
            // Only created components that also implement IDocumentLookup are offered to the
            // import dialog.
            var model = new ImportProjectDialog.ModelImpl(_IDE.core.Build.EnumerateComponents<EmptyContext, IStatusPresenter>(false).Select(e => e.Create(pctx)).OfType<IDocumentLookup>().ToArray());
            // A null Wizard in the dialog result throws OperationCanceledException on the next
            // line. Otherwise the wizard applies the dialog's request.
            var wizard = _IDE.Owner.ShowModel(model);
            (wizard.Wizard ?? throw new OperationCanceledException()).Apply(_IDE.hostCommandTarget, wizard.Request);

            _IDE.core.SaveSettings();
            _IDE.core.workspace.SaveWorkspace();
        }

        [VisibleCommand("_New/Empty _Workspace", UseOriginalMethodName = true)]
        public void CreateNewWorkspace(CommandContext2 target)
        {
            _IDE.ResetWorkspace(true);
            _IDE.ConfirmSaveChanges(true);
        }

        [VisibleCommand("Close _Workspace")]
        public void CloseWorkspace(CommandContext2 target)
        {
            _IDE.GetIdeState();
        }

        [VisibleCommand("_Recent Workspaces...", UseOriginalMethodName = true)]
        public void OpenRecentWorkspace(CommandContext2 target)
        {
            // Keeps a single Recent Workspaces view: an existing one among the docked contents is
            // shown again, and a new one is added only when none is found.
            RecentWorkspacesControl.ViewModel docWindow = _IDE.DockController.GetContents().OfType<RecentWorkspacesControl.ViewModel>().FirstOrDefault();
            if (docWindow != null)
            {
                docWindow.Spot?.TryShow(VisibilityMode.Visible);
                return;
            }

            _IDE.DockController.AddWindow(new RecentWorkspacesControl(_IDE).Model, VisibilityMode.Visible, null);
        }

        [VisibleCommand("/_Window/_Close All Documents")]
        public void CloseAllDocuments(CommandContext2 target)
        {
            _IDE.CloseAllDocuments();
        }

        [VisibleCommand("/_Window/_Reset Document Layout")]
        public void ResetDocumentLayout(CommandContext2 target)
        {
            if (!_IDE.DockController.HasLayout())
                _IDE.Owner.Messages.ShowMessage("All open documents are already contained in a single tab group. No reset is needed.", CommonMessageBoxImageType.Warning);

        }

        [VisibleCommand("/_Window/_Reset Window Layout")]
        public void ResetWindowLayout(CommandContext2 target)
        {
            _IDE.toolWindows.ResetWindowLayout();
            _IDE.toolWindows.EnsureWindowOnScreen();

            //This has to be called after EnsureWindowOnScreen() in order to ensure that the locations in the main window resources used while adding
            //(such as RightDockPanel) are valid.

            _IDE.DockController.SetLocationProvider(x => (x as DockableContent)?.Location);
        }

        /// <summary>
        /// Looks for a workspace for the project file in this order: a recent workspace recorded
        /// for the file, then one recorded for its directory, then a .sysworkspace file beside it
        /// with the same base name. If all three fail, it starts a fresh workspace holding only
        /// this project.
        /// </summary>
        internal void OpenSpecificProject(string projectFile)
        {
            var previousWorkspacePath = _IDE.core.recentWorkspaces.GetRecentWorkspaceForPath(new DocumentPath(projectFile));
            // Fallback lookup by the containing directory, with trailing '/' characters trimmed.
            if (previousWorkspacePath == null)
                previousWorkspacePath = _IDE.core.recentWorkspaces.GetRecentWorkspaceForPath(new DocumentPath(Path.GetDirectoryName(projectFile).TrimEnd('/')));
            // A recent entry is used only if that file still exists. Otherwise the search goes on.
            if (previousWorkspacePath != null && File.Exists(previousWorkspacePath))
            {
                OpenSpecificWorkspace(previousWorkspacePath, Directory.Exists(previousWorkspacePath), false);
                return;
            }

            // Same folder and base name with the extension swapped; for example,
            // /work/blink/blink.proj gives /work/blink/blink.sysworkspace.
            string expectedWorkspaceFile = Path.Combine(Path.GetDirectoryName(projectFile), Path.ChangeExtension(Path.GetFileName(projectFile), ".sysworkspace"));
            if (File.Exists(expectedWorkspaceFile))
            {
                OpenSpecificWorkspace(expectedWorkspaceFile, Directory.Exists(expectedWorkspaceFile), false);
                return;
            }


            // No workspace was found, so the workspace is reset, the project is opened alone, and
            // a workspace is initialized at the same expected path the check above looks for.
            _IDE.ResetWorkspace(true);
            var loc = new DocumentPath(projectFile, null);
            _IDE.core.workspace.OpenProject(null, loc, true, null);
            _IDE.core.workspace.InitializeWorkspace(expectedWorkspaceFile);
        }

        /// <summary>
        /// File-tree commands on the workspace node. Each one forwards to the outer
        /// CommonIDECommands instance.
        /// </summary>
        public class WorkspaceCommands : StructuredEditingTargetBase<ProjectWorkspace.CommandTarget>, ISystematicCommandTargetWithNewCommands
        {
            CommonIDECommands _Commands;
            public WorkspaceCommands(CommonIDECommands commands)
            {
                _Commands = commands;
            }

            [Command("File Tree", "Add/Existing Physical Folder")]
            public void OpenFolderAsProject(CommandContext2 target)
            {
                _Commands.AddFolderToWorkspace(target);
            }

            [Command("File Tree", "Add/New Project...")]
            public void AddNewProject(CommandContext2 target)
            {
                // Passing true keeps the current workspace instead of resetting it.
                _Commands.DoCreateNewProject(true);
            }

            [Command("File Tree", "Add/Existing Project...")]
            public void AddExistingProject(CommandContext2 target)
            {
                _Commands.AddExistingProjectToWorkspace(target);
            }


        }

        /// <summary>
        /// File-tree commands for objects implementing INewFileSink, which create a file or a
        /// subfolder in the sink.
        /// </summary>
        public class NewFileSinkCommands : StructuredEditingTargetBase<INewFileSink>, ISystematicCommandTargetWithNewCommands
        {
            CommonIDECommands _Commands;

            public NewFileSinkCommands(CommonIDECommands commands)
            {
                _Commands = commands;
            }

            /// <summary>
            /// Shows the name dialog labelled with the sink's directory, and a null name creates
            /// nothing. Folders are only created. Files are created with zero bytes of content and
            /// then opened in the sink's containing project.
            /// </summary>
            void DoAddNewItem(CommandContext2 target, bool directory)
            {
                var sink = GetObject(target);
                var fileName = _Commands._IDE.Owner.ShowModel(new AddNewFileWindowContent.ViewModel(sink.DirectoryLabel, directory));
                if (fileName.Value != null)
                {
                    if (directory)
                        sink.CreateSubdirectory(fileName.Value);
                    else
                    {
                        var f = sink.CreateFileWithContents(fileName.Value, new byte[] { });
                        _Commands._IDE.ideCommands._IDE.OpenDocument2(f, sink.ContainingProject, OpenOptions.None);
                    }
                }
            }

            [Command("File Tree", "Add/New File")]
            public void AddNewFile(CommandContext2 target)
            {
                DoAddNewItem(target, false);
            }

            [Command("File Tree", "Add/New Folder")]
            public void AddNewFolder(CommandContext2 target)
            {
                DoAddNewItem(target, true);
            }
        }

        /// <summary>
        /// Delete command for file-tree items implementing IEditablePhysicalItem.
        /// </summary>
        public class EditablePhysicalItemCommands : StructuredEditingTargetBase<IEditablePhysicalItem>, ISystematicCommandTargetWithNewCommands
        {
            CommonIDECommands _Commands;

            public EditablePhysicalItemCommands(CommonIDECommands commands)
            {
                _Commands = commands;
            }

            [Command("File Tree", "Delete")]
            public void Delete(CommandContext2 target)
            {
                // Acts on the whole current selection, not just the command target. Each selected
                // node's owner contributes its editable item if it is an IEditableItemHost, and
                // nodes yielding none are dropped. A null or empty result ends the command.
                var targets = _Commands._IDE.core.workspace.ViewManager.CurrentSelections?.Select(bn => (bn.Owner as IEditableItemHost)?.EditableItem).Where(bv => bv != null).ToArray();
                if (targets == null || targets.Length == 0)
                    return;

                // Starts from both modes and ANDs in each item's supported modes, so only modes
                // every selected item allows survive. For example, one item allowing both and
                // another allowing only RemoveFromProject leaves RemoveFromProject.
                var validModes =
                    DeleteModes.RemoveFromProject | DeleteModes.DeleteFromStorage;

                foreach(var t in targets)
                    validModes &= t.SupportedDeleteModes;

                if (validModes == DeleteModes.None)
                    return;

                // The prompt names the single item's file, or a count such as "3 items" when
                // several are selected.
                string name = targets.Length == 1 ? targets[0].FullPath.FileName : $"{targets.Length} items";
                DeleteModes flag = DeleteModes.None;

                //We use a slightly simpler prompt in the convenience scenario that deleted from storage is not enabled
                if (validModes == (DeleteModes.RemoveFromProject | DeleteModes.DeleteFromStorage))
                {
                    // With both modes allowed, one question with a checkbox chooses between them.
                    // The command goes on only on an Expired result, and a ticked box selects
                    // DeleteFromStorage alone, otherwise RemoveFromProject.
                    bool alsoPhysical = false;
                    if (AdvancedMessageBox.Show(_Commands._IDE.Owner, "Do you want to remove " + name + " from the project?", "Delete", CommonMessageBoxImageType.Question, "Also physically delete from storage", ref alsoPhysical,
                        Dravidor.GUI.Portable.ItemState.Expired, Dravidor.GUI.Portable.ItemState.Stale) != Dravidor.GUI.Portable.ItemState.Expired)
                        return;
                    flag = alsoPhysical ? DeleteModes.DeleteFromStorage : DeleteModes.RemoveFromProject;
                }
                else
                {
                    // Exactly one mode is left at this point, and the prompt wording follows it.
                    // Declining the confirmation ends the command.
                    flag = validModes;
                    if (flag == DeleteModes.None)
                        return;

                    string prompt = flag == DeleteModes.DeleteFromStorage ?
                        "Do you want to physically delete " + name + "?" :
                        "Do you want to remove " + name + " from the project?";
                    if (!_Commands._IDE.Owner.Messages.Show(prompt, CommonMessageBoxImageType.Question))
                        return;
                }

                // Each item is deleted with the single chosen mode. Before that, docked documents
                // whose view shows the same path are dealt with.
                foreach (var target2 in targets)
                {
                    var path = target2.FullPath;
                    //We disable the active view before deleting to avoid messing with the selected items if the user deletes the active file.
                    foreach (var d in _Commands._IDE.DockController.GetContents().OfType<DockableDocument>().ToArray())
                        if (d is IDockableDocumentView od && od.DocumentObject?.FullPath == path)
                            d.Spot?.IsVisible();

                    // Confirmation happened once for the whole selection above, so no item is
                    // prompted again.
                    target2.DeleteWithoutConfirmation(flag);
                }
            }
        }

        /// <summary>
        /// Toolbar-only commands on the workspace node. Each returns an ICommandResult built around
        /// the context's Object, or null when the context is not an IObjectContextBase.
        /// </summary>
        [CommandGroup("Project.GUI", Name = "_Project")]
        public class ProjectGUICommands : ISystematicCommandTargetWithNewCommands
        {
            MainController _IDE;
            public ProjectGUICommands(MainController ide)
            {
                _IDE = ide;

            }

            [VisibleCommand("Select Build Configuration", HideFromMenu = true, ToolbarItemPath = "Select Build Configuration", UseOriginalMethodName = true)]
            public ICommandResult SelectBuildConfiguration(CommandContext2 target)
            {
                if (target is IObjectContextBase bt)
                    return new BuildConfigurationSelector(_IDE.core.WorkspaceCommands, bt.Object);
                return null;
            }
            /// <summary>
            /// This command and the FLASH command carry the DebugSessionIdle condition mask; the
            /// other two do not.
            /// </summary>
            [VisibleCommand("Select Startup Target", HideFromMenu = true, ToolbarItemPath = "Select Startup Target", UseOriginalMethodName = true, GlobalConditionMask = CommandConditionMask.DebugSessionIdle)]
            public ICommandResult SelectStartupTarget(CommandContext2 target)
            {
                if (target is IObjectContextBase bt)
                    return new StartupTargetSelector(_IDE.core, bt.Object, _IDE.Owner);
                return null;
            }

            [VisibleCommand("Program FLASH memory", HideFromMenu = true, ToolbarItemPath = "Program FLASH memory", UseOriginalMethodName = true, GlobalConditionMask = CommandConditionMask.DebugSessionIdle)]
            public ICommandResult ProgramFLASHMemory(CommandContext2 target)
            {
                if (target is IObjectContextBase bt)
                    return new FLASHProgrammingToolButton(_IDE.core, bt.Object, _IDE.Owner);
                return null;
            }

            [VisibleCommand("Open Serial Port", HideFromMenu = true, ToolbarItemPath = "Open Serial Port", UseOriginalMethodName = true)]
            public ICommandResult OpenSerialPort(CommandContext2 target)
            {
                if (target is IObjectContextBase bt)
                    return new SerialPortShortcutControl(_IDE, bt.Object);
                return null;
            }
        }


        /// <summary>
        /// File-tree commands for root project items, which reach the workspace through the outer
        /// instance.
        /// </summary>
        public class ProjectNodeCommands : StructuredEditingTargetBase<IRootProjectItem>, ISystematicCommandTargetWithNewCommands
        {
            CommonIDECommands _Commands;
            public ProjectNodeCommands(CommonIDECommands commands)
            {
                _Commands = commands;
            }

            [Command("File Tree", "Remove from Workspace")]
            public void RemoveProjectFromWorkspace(CommandContext2 target)
            {
                // Removal needs the containing project's Navigation to be a ProjectContext with
                // non-null Items, plus a confirmed prompt naming Items.Output.Label. Otherwise
                // nothing happens. The project is closed by its ProjectId.
                if (GetObject(target).ContainingProject?.Navigation is ProjectWorkspace.ProjectContext pce && pce.Items != null && _Commands._IDE.Owner.Messages.Show("Do you want to remove " + pce.Items.Output.Label + " from the workspace?", CommonMessageBoxImageType.Question))
                    _Commands._IDE.core.workspace.CloseProject(pce.ProjectId);
            }

            [Command("File Tree", "Pull References into Workspace")]
            public void PullProjectReferences(CommandContext2 target)
            {
                // All loaded references are opened in one call, using each reference's Path.
                var refs = GetObject(target).LoadProjectReferences();
                _Commands._IDE.core.workspace.OpenProjects(refs.ArraySelect(h => h.Path));
            }
        }
    }
}
