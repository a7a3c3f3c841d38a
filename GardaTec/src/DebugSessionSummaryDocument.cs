/*
 * Hosts a read-only debug session summary inside one content control that stays the same object
 * while its content is swapped. ShowSummary replaces the presenter and its control. A debug-start
 * notification from the session manager raises Invalidated. Dispose detaches that handler and
 * releases the current presenter.
 */
using System;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.ObjectSystem;
using System.Windows.Controls;
using GardaTec.Debugging.FallbackDocuments;

public partial class DebugSessionSummaryDocument : DocumentHostBase, IPresentableDocument, IDocument, IFocusAware, IDisposable
{
	System.Windows.Controls.ContentControl _EmbeddedPresenter = new System.Windows.Controls.ContentControl();
	DebugSessionManager _Model;
	DebugSessionSummaryPresenter.ModelImpl _Presenter;

	public DebugSessionSummaryDocument(SystematicScope systematicName, MainController root) : base(systematicName)
	{
		_Model = root.core.debugger;
		_Model.StateChanged += _DebugSessionModel_Changed;
	}

	private void _DebugSessionModel_Changed(object sender, DebugLifecycleEventArgs e)
	{
		// Only the start of a new debug session invalidates the summary; other lifecycle events
		// are ignored.
		if (e is DebugLifecycleEventArgs.DebugStartedEvent)
			Invalidated?.Invoke();
	}

	public bool IsUnsaved => false;

	public string Title { get; } = "Debug Session Summary";

	public object EmbeddedPresenter => _EmbeddedPresenter;

	public event ChangeEventHandler<IDocument> IsUnsavedChanged;
	public event Action Invalidated;

	public void OnFocusStateChanged(FocusState stateChange)
	{
	}

	public void Save()
	{
	}

	public override void Dispose()
	{
		if (_Model != null)
		{
			_Model.StateChanged -= _DebugSessionModel_Changed;
		}

		DisposeHelper.Dispose(ref _Presenter);

		base.Dispose();
	}

	public string DocumentName => null;

	public bool NeedsCloseConfirmation() => false;

	public void ShowSummary(DebugSessionInfo info)
	{
		// The previous presenter is released before the new one is built, so repeated calls keep
		// one presenter at a time.
		DisposeHelper.Dispose(ref _Presenter);
		_Presenter = new DebugSessionSummaryPresenter.ModelImpl(ErrorReporter.CreateChild(SystematicNode, "Presenter"), info);
		_EmbeddedPresenter.Content = _Presenter.CreateControl();
	}
}
