/*
 * Shown when a debugger location has no source to display. SetReason chooses a presenter from the
 * type of the explanation model and places it in a content control. A debug-stop event invalidates
 * the document. When a session source disappears after having existed, the explanation model
 * decides whether the document is invalidated.
 */
using System;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.ObjectSystem;
using GardaTec.Debugging.FallbackDocuments;
using DravidorDevTools;

public class MissingLocationDocument : DocumentHostBase, ISourceCodeExplanationProvider, IDocument, IFocusAware, IDisposable, IPresentableDocument
{
	System.Windows.Controls.ContentControl _PresenterHost = new System.Windows.Controls.ContentControl();
	DebugSessionManager _Model;
	bool _PreviouslyRunning;

	public MissingLocationDocument(SystematicScope systematicName, MainController root) : base(systematicName)
	{
		_Model = root.core.debugger;
		_Model.ExecutionStateChanged += _CurrentExecutionPoint_Changed;
		_Model.StateChanged += _DebugSessionModel_Changed;
	}

	private void _DebugSessionModel_Changed(object sender, DebugLifecycleEventArgs e)
	{
		if (e is DebugLifecycleEventArgs.DebugStopped)
			Invalidated?.Invoke();
	}

	private void _CurrentExecutionPoint_Changed(object sender, DisassemblyStateArgs e)
	{
		CheckIfShouldReturnToAutomaticLocation();
	}

	void CheckIfShouldReturnToAutomaticLocation()
	{
		// Only the transition from having a session source to having none is acted on. With no
		// explanation model set, that transition always invalidates.
		bool isCurrent = _Model.SessionSource != null;
		if (_PreviouslyRunning && !isCurrent)
		{
			if (_ExplanationModelBinding?.ShouldLocationPresenterBeReplaced(isCurrent, _Model.IsActive) ?? true)
				Invalidated?.Invoke();
		}

		// Stored after every check so the next execution-state change can detect the transition.
		_PreviouslyRunning = isCurrent;
	}

	ICommandTarget _ExplanationModelBinding;

	public bool IsUnsaved => false;
	public string Title => "Location Not Found";
	public object EmbeddedPresenter => _PresenterHost;
	public event ChangeEventHandler<IDocument> IsUnsavedChanged;
	public event Action Invalidated;
	public void SetReason(ICommandTarget model)
	{
		_ExplanationModelBinding = model;
		var mungedModel = model as MissingSourceModel;
		// A model of none of the three known types leaves the previous content on screen, but it
		// is still kept for the replacement check.
		if (mungedModel != null)
			_PresenterHost.Content = new MissingSourceModelPresenter(mungedModel);
		else
		{
			var cex = model as ContextlessExceptionModel;
			if (cex != null)
				_PresenterHost.Content = new ContextlessExceptionModelPresenter(cex);
			else
			{
				var uns = model as UnmappedSourceModel;
				if (uns != null)
					_PresenterHost.Content = new UnmappedSourcePathModelPresenter(uns);
			}
		}
	}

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
			_Model.ExecutionStateChanged -= _CurrentExecutionPoint_Changed;
			_Model.StateChanged -= _DebugSessionModel_Changed;
		}
		base.Dispose();
	}

	public string DocumentName => null;

	public bool NeedsCloseConfirmation() => false;
}
