using System;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using DravidorDevTools.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Dialogs;
using GardaTec.Debugging.FallbackDocuments;

public partial class DisassemblyDocument2 : DocumentHostBase, IPresentableDocument, IDocument, IFocusAware, IDisposable, ISnapshotSource
{
	readonly MainController _Root;
	DebugSessionManager _DebugSessionModel;
	DisassemblyDocument _Model;
	TooltipPopup _Tooltip;
	AdvancedEditorPresenter _Editor;
	System.IDisposable _ModelBinding;
	AddressExpression _PendingLocation;
	ExecutionState _Snapshot;

	public bool IsUnsaved => false;
	public string Title => "Disassembly";
	public object EmbeddedPresenter => _Presenter;
	public event Action Invalidated;
	public event ChangeEventHandler<IDocument> IsUnsavedChanged;
	public void OnFocusStateChanged(FocusState stateChange)
	{
	}

	public void Save()
	{
	}

	public override void Dispose()
	{
		// The session model can still be null if the document was disposed before a model was
		// attached, so handlers are removed only when it exists.
		if (_DebugSessionModel != null)
		{
			_DebugSessionModel.StateChanged -= _DebugSessionModel_Changed;
			_DebugSessionModel.ExecutionStateChanged -= TryNavigateToSource;
		}
		DisposeHelper.Dispose(ref _ModelBinding);
		DisposeHelper.Dispose(ref _Model);
		Status.Dispose();
		base.Dispose();
	}

	private void _Listing_MouseMove(object sender, MouseSource e)
	{
		var model = _Model;
		var editor = _Presenter.Editor;
		// The model is read once into a local so the check and its later use see the same
		// instance.
		if (model == null) return;

		var p = e.MouseArgs.GetPosition(editor);
		var doc = editor.PixelCoordinatesToVisualPosition(p);
		if (!doc.IsValid())
			return;

		// Tooltips are only evaluated while a debug session is active.
		if (!_Root.core.CurrentDebugSession.IsActive)
			return;

		var expr = DebugExpressionHelper.HoverPositionAsDebugExpression(doc);
		try
		{
			// Skips rebuilding when the pointer stays on the same expression whose tooltip is
			// still pending, so each mouse move does not start a new evaluation.
			if (expr == null || (expr == _Tooltip?.ExpressionText && _Tooltip?.State == TooltipPopup.TooltipState.Pending))
				return;

			var watchSettings = _Root.CreateWatchSettings();
			var lineBottom = editor.GetLineBottom(doc.LineNumber);
			var extended = ExpressionCollection.ParseExpression(watchSettings, expr, _Root.core.CurrentProcessWaiter, null, _Root.core.CurrentDebugSession.SessionController.SourceResolver);
			if (extended != null)
				_Tooltip = new TooltipPopup(extended, editor, lineBottom, expr, watchSettings, e, _Root.core.CurrentDebugSession.EvaluationEpoch);
		}
		catch (Exception ex)
		{
			// Tooltip failures are reported rather than thrown, since this runs on every mouse
			// move.
			ErrorReporter.MethodFailed(this, ex, "Failed to create debugger tooltip");
		}
	}

	private void TryNavigateToSource(object sender, DisassemblyStateArgs e)
	{

		// The warning is set before the visibility check so it stays current even while the
		// document is hidden.
		Status?.SetWarning((_DebugSessionModel.SessionSource == null) ? "No disassembly while the target is running" : null);

		if (!GeometryHelper.IsVisible(_Presenter))
			return;

		var de = e as DisassemblyStateArgs.Stopped;

		if (de == null)
			return;

		// Clearing the pending location makes the next ShowSource always navigate, even to the
		// same address.
		_PendingLocation = null;
		var block = _DebugSessionModel.SessionSource?.GetCurrentThread()?.GetCurrentFrame()?.GetDisassembly().Block;
		if (block != null)
			ShowSource(new AddressExpression.AddressRecord(block));
	}

	private void ToggleBreakpoint(IDebugLine line, PortableKeyModifiers modifiers)
	{
		_Root.core.CurrentDebugSession.Breakpoints.ToggleBreakpoint(DebugExpressionHelper.GetLineAddress(line as KeyboardInputInfo), _Editor.GetPortableKeyModifiers());
	}

	public bool NeedsCloseConfirmation() => false;

	public string DocumentName => "Disassembly";

	public void ShowSource(AddressExpression disp)
	{
		if (disp == null)
			return;

		// The disassembly model is created lazily on the first location shown and only when a
		// target exists; without a target the request is dropped.
		if (_Model == null)
		{
			var target = _DebugSessionModel.CurrentTarget;
			if (target != null)
			{
				_Presenter.Document = _Model = new DisassemblyDocument(SystematicNode.CreateSubnode("Document", null), target, disp, _Root.core.CurrentProcessWaiter, null);
				_Model.AddSnapshotHandler(OnSnapshotChanged);
				_Model.AddViewChangedHandler(CloseTooltip);
				ErrorReporter.RegisterCommandTarget(_Model.SystematicNode, _DebugSessionModel.CreateDisassemblyTargets(_Model), CommandFlags.None);
				ErrorReporter.RegisterCommandTarget(_Model.SystematicNode, _DebugSessionModel.Breakpoints.CreateCommandTarget(_Model), CommandFlags.None);
				Status?.AttachDocument(_Model);
			}
		}

		// A repeat request for the location already pending is ignored to avoid reloading the
		// listing.
		if (_PendingLocation?.IsSameLocation(disp) ?? false)
			return;

		_PendingLocation = disp;
		_Model?.ShowLocation(disp, true);
	}

	private void OnSnapshotChanged(ExecutionState state)
	{
		Snapshot = state;
		// Auto watches are refreshed after the snapshot is stored so they read the new state.
		_DebugSessionModel.RefreshAutoWatches(this);
	}

	public ExecutionState Snapshot
	{
		get
		{
			return _Snapshot;
		}
		private set
		{
			_Snapshot = value;
		}
	}

	private void CloseTooltip(object sender, EventArgs e)
	{
		_Tooltip?.Close();
	}

	private void _DebugSessionModel_Changed(object sender, DebugLifecycleEventArgs e)
	{
		if (e is DebugLifecycleEventArgs.DebugStopped)
			Invalidated?.Invoke();
	}
}
