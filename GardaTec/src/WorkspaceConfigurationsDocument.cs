/*
 * Hosts the workspace configuration editor as a document and registers itself as the workspace's
 * observer. When the service lifecycle starts, it asks what to do with unsaved edits. Stop and
 * Save rebuild the editor from the workspace, dropping edits in progress, and raise
 * IsUnsavedChanged.
 */
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.IDE.GUI.VirtualDocuments.Controls;
using Dravidor.ObjectSystem;
using System;

internal partial class WorkspaceConfigurationsDocument : DocumentHostBase, IDocument, IFocusAware, IDisposable, IServiceLifecycle
{
	readonly ProjectWorkspace _Model;
	readonly ErrorReporter2 _GUI;
	System.Windows.Controls.ContentControl _EmbeddedPresenter = new System.Windows.Controls.ContentControl();
	WorkspaceConfigurationEditor _Presenter;

	public WorkspaceConfigurationsDocument(SystematicScope systematicName, ProjectWorkspace model, ErrorReporter2 gui) : base(systematicName)
	{
		_Model = model;
		_GUI = gui;
		// Dispose releases the observer slot only if this document still holds it.
		_Model.Observer = this;
		Stop();
	}

	public void Start()
	{
		// Cancel aborts the start by throwing OperationCanceledException; No lets it continue with
		// the edits unsaved.
		if (!IsUnsaved)
			return;

		// Yes, No or Cancel: true, false or null.
		bool? resp = _GUI.Messages.Ask("You have unsaved changes in Workspace Configurations. Do you want to save them?", CommonMessageBoxImageType.Warning);

		if (resp == null)
			throw new OperationCanceledException();
		else if (resp == true)
			Save();
	}

	public void Stop()
	{
		_EmbeddedPresenter.Content = _Presenter = new WorkspaceConfigurationEditor(_Model);
		_Presenter.Model.UnsavedChanged += _Presenter_UnsavedChanged;
		IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
	}

	public bool IsUnsaved => _Presenter?.Model.IsUnsaved ?? false;

	public string Title => "Workspace Configurations";

	public object EmbeddedPresenter => _EmbeddedPresenter;

	public event ChangeEventHandler<IDocument> IsUnsavedChanged;

	public void Save()
	{
		// Changes are applied and the configurations refreshed before the editor is rebuilt, so
		// the new editor starts from the saved state.
		_Presenter?.Model.ApplyChanges();
		_Model?.RefreshConfigurations();
		Stop();
	}

	public void OnFocusStateChanged(FocusState stateChange)
	{
	}

	public override void Dispose()
	{
		if (ReferenceEquals(_Model.Observer, this))
			_Model.Observer = null;
		base.Dispose();
	}

	private void _Presenter_UnsavedChanged(object sender, EventArgs e)
	{
		IsUnsavedChanged?.Invoke(this, e);
	}
}
