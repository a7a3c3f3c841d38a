/*
 * Hosts a folder project's properties page. The constructor builds a ProjectCommandsModel from the
 * project's first configuration and hands it to a BuildCommandEditor, which becomes the embedded
 * presenter. The model's IsUnsaved changes are forwarded as IsUnsavedChanged. Save writes the
 * model back into that same configuration before the project document is saved.
 */
using System;
using System.ComponentModel;
using Dravidor.Core.Tools;
using DravidorDevTools.Commands;
using DravidorDevTools.Documents;

public class ProjectPropertiesEditor : DocumentHostBase, IDocument, IFocusAware, IDisposable, IModeSwitcher
{
    FolderProject project;
    readonly ProjectCommandsModel commandsModel;
    readonly object presenter;

    public ProjectPropertiesEditor(FolderProject project) : base(ErrorReporter.CreateChild(project.SystematicNode, "Properties"))
    {
        this.project = project;
        commandsModel = new ProjectCommandsModel(project.Workspace, project.Output.Label, project.ProjectPath, project.GetFirstConfiguration());
        commandsModel.PropertyChanged += OnModelPropertyChanged;
        presenter = new Dravidor.IDE.FolderBasedProject.GUI.BuildCommandEditor(commandsModel);
    }

    public bool IsUnsaved => commandsModel.IsUnsaved;
    public string Title => project.Output.Label + " Properties";

    public void Save()
    {
        var cfg = project.GetFirstConfiguration();
        // Applying first puts the edits into the configuration before the document is saved. It
        // also clears the model's IsUnsaved, which reaches OnModelPropertyChanged and raises
        // IsUnsavedChanged.
        commandsModel.ApplyToConfiguration(cfg);
        project.folderProjectDocument.ReportDocumentChange();
        project.folderProjectDocument.Document.Save(default(DocumentPath));
    }

    public void OnFocusStateChanged(FocusState state)
    {
    }

    public event ChangeEventHandler<IDocument> IsUnsavedChanged;
    public object EmbeddedPresenter => presenter;

    /// <summary>
    /// Appends the executable as a new step to the build list for LockMode.None and to the clean
    /// list for any other mode.
    /// </summary>
    public void SetMode(Executable executable, LockMode mode)
    {
        (mode == LockMode.None ? commandsModel.BuildActions : commandsModel.CleanActions).AddNewAction(executable.ToCommandLineAction());
    }

    void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // nameof(IsUnsaved) yields "IsUnsaved", the same name the model raises for its own
        // property.
        if (e.PropertyName == nameof(IsUnsaved))
            IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
    }
}
