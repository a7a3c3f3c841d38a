/*
 * Edits a project's build and clean command lists and its debugged program. Both lists are created
 * from one configuration and watched. A list that gains a selection or raises ListChanged becomes
 * the active list, whose selection SelectedAction reports, and a selection in one list clears the
 * other. An unsaved change in either list or in the debugged program sets IsUnsaved, which only
 * ApplyToConfiguration clears after writing everything back.
 */
using Dravidor.Core.Tools;
using System;
using System.ComponentModel;
using DravidorDevTools.Commands;
using DravidorDevTools.Documents;
using FolderProjectModel = ProjectModels.FolderBasedProject;

public class ProjectCommandsModel : NotifyPropertyChangedImpl
{
    bool isUnsaved;
    CommandActionList activeList;
    readonly CommandActionList buildActions, cleanActions;
    readonly string projectName;
    IWorkspace workspace;
    readonly DocumentPath projectPath;
    string debuggedProgram;

    public ProjectCommandsModel(IWorkspace workspace, string projectName, DocumentPath projectPath, FolderProjectModel.Configuration cfg)
    {
        this.workspace = workspace;
        this.projectName = projectName;
        this.projectPath = projectPath;
        buildActions = new CommandActionList(cfg?.BuildCommands);
        cleanActions = new CommandActionList(cfg?.CleanCommands);
        debuggedProgram = cfg?.DebuggedProgram;
        // This loop must run after buildActions and cleanActions are assigned, because AllLists
        // reads them.
        foreach (var list in AllLists)
        {
            list.ListChanged += OnListChanged;
            list.PropertyChanged += OnListPropertyChanged;
        }
    }

    void OnListChanged(object sender, EventArgs e)
    {
        CommandActionList list = sender as CommandActionList;
        if (list != null)
        {
            activeList = list;
            OnPropertyChanged(nameof(SelectedAction));
        }
    }

    void OnListPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        CommandActionList list = sender as CommandActionList;
        if (list != null)
        {
            if (e.PropertyName == nameof(SelectedAction))
            {
                // Clearing the other list's selection re-enters this handler for that list with a
                // null selection. That pass only re-raises SelectedAction and stops, so the active
                // list stays as it is.
                if (list.SelectedAction != null)
                    activeList = list;
                OnPropertyChanged(nameof(SelectedAction));
                if (list.SelectedAction != null)
                {
                    foreach (var w in AllLists)
                        if (w != sender)
                            w.SelectedAction = null;
                }

            }
            else if (e.PropertyName == "IsUnsaved" && list.HasUnsavedChanges)
                IsUnsaved = true;
        }
    }

    public void ApplyToConfiguration(FolderProjectModel.Configuration cfg)
    {
        cfg.BuildCommands = BuildActions.ToCustomActionList(true);
        cfg.CleanCommands = CleanActions.ToCustomActionList(true);
        cfg.DebuggedProgram = DebuggedProgram;
        IsUnsaved = false;
    }

    internal void RunSelectedAction()
    {
        // Only a selected CommandLineAction runs. Other action types, or no selection, do nothing.
        var act = SelectedAction?.ToCustomAction() as CommandLineAction;
        if (act != null)
        {
            // The action's working directory is combined with the project folder's full path
            // through NameSanitizer.JoinPaths before the request goes to the workspace.
            act.WorkingDirectory = NameSanitizer.JoinPaths(projectPath.FullPath, act.WorkingDirectory, PathSemanticsFlags.DefaultForPathArguments);
            workspace.LoadProject(act.ToPortableProcessRequest());
        }
    }

    public bool IsUnsaved
    {
        get => isUnsaved; private set
        {
            isUnsaved = value;
            OnPropertyChanged(nameof(IsUnsaved));
        }
    }

    /// <summary>
    /// Null until some list has raised ListChanged or gained a selection.
    /// </summary>
    public EditableActionBase SelectedAction => activeList?.SelectedAction;

    /// <summary>
    /// Each access builds a new two-element array with the build list first.
    /// </summary>
    CommandActionList[] AllLists => new[] { BuildActions, CleanActions };

    /// <summary>The program that Start Debugging runs, relative to the project folder; editing it marks the page unsaved.</summary>
    public string DebuggedProgram
    {
        get => debuggedProgram;
        set
        {
            debuggedProgram = value;
            OnPropertyChanged(nameof(DebuggedProgram));
            IsUnsaved = true;
        }
    }

    public CommandActionList BuildActions => buildActions;
    public CommandActionList CleanActions => cleanActions;
    public string ProjectName => projectName;
}
