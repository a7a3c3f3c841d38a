/*
 * Shows a disassembly listing for the current debug target in an advanced editor, with a
 * navigation bar and a breakpoint margin attached as editor bars. The listing model is created on
 * the first ShowSource call that finds a current target. From then on the model reports snapshots,
 * which feed Auto-Watch, and view changes, which close the hover tooltip. Session-manager events
 * drive the view: every execution-state change updates the bar's warning, a stop moves the listing
 * to the active frame's block, and a debug-stop lifecycle event raises Invalidated. Hovering while
 * the debugger is active builds a watch tooltip for the expression under the mouse.
 */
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
	/// <summary>
	/// Last location passed to ShowSource. A repeated request for the same location is skipped
	/// until a stop clears this field.
	/// </summary>
	AddressExpression _PendingLocation;
	ExecutionState _Snapshot;
	readonly GardaTec.Disassembly.AdvancedDisassemblyViewer _Presenter;
	readonly Dravidor.IDE.GUI.Documents.DisassemblyNavigationBar.ModelImpl Status;

	public DisassemblyDocument2(SystematicScope systematicName, MainController root) : base(systematicName)
	{
		_Root = root;
		_Presenter = new GardaTec.Disassembly.AdvancedDisassemblyViewer();
		_Editor = _Presenter.Editor;
		Status = new Dravidor.IDE.GUI.Documents.DisassemblyNavigationBar.ModelImpl(root.core.PreferencesFile);
		Status.Bar.RequestEditorFocus += () => _Editor.Focus();
		_Editor.AddEditorBar(Status);
		var margin = new BreakpointMarginControl(root.Owner, _Editor, root.core.debugger.DocumentLocator.Registry, root.core.debugger.Breakpoints);
		// A margin click toggles a breakpoint on the clicked listing line, and the editor's
		// current modifier keys are read at click time.
		margin.MarginClicked += (control, args) => ToggleBreakpoint(args.Line, _Editor.GetPortableKeyModifiers());
		_Editor.AddEditorBar(margin, true);
		_Editor.EnableTooltipManager = true;
		_Editor.ProvideTooltipContent += _Listing_MouseMove;
		_DebugSessionModel = root.core.debugger;
		// Until a listing is read, no instruction is current: Auto-Watch shows no names.
		_Snapshot = new DisassemblyExecutionState(null, null, null);
		// Both handlers are detached again in Dispose.
		_DebugSessionModel.StateChanged += _DebugSessionModel_Changed;
		_DebugSessionModel.ExecutionStateChanged += TryNavigateToSource;
	}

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
		if (_DebugSessionModel != null)
		{
			_DebugSessionModel.StateChanged -= _DebugSessionModel_Changed;
			_DebugSessionModel.ExecutionStateChanged -= TryNavigateToSource;
		}
		// _Model stays null until ShowSource finds a current target, so it may still be null here.
		DisposeHelper.Dispose(ref _ModelBinding);
		DisposeHelper.Dispose(ref _Model);
		Status.Dispose();
		base.Dispose();
	}

	private void _Listing_MouseMove(object sender, MouseSource e)
	{
		var model = _Model;
		var editor = _Presenter.Editor;
		// The hover is ignored unless a listing exists, the mouse is over a valid text position
		// and the debugger is active.
		if (model == null) return;

		var p = e.MouseArgs.GetPosition(editor);
		var doc = editor.PixelCoordinatesToVisualPosition(p);
		if (!doc.IsValid())
			return;

		if (!_Root.core.debugger.IsActive)
			return;

		var expr = DebugExpressionHelper.HoverPositionAsDebugExpression(doc);
		try
		{
			// No new tooltip is built while one for the same expression text is still pending, so
			// mouse moves over one word don't restart its evaluation.
			if (expr == null || (expr == _Tooltip?.ExpressionText && _Tooltip?.State == TooltipPopup.TooltipState.Pending))
				return;

			var watchSettings = _Root.CreateWatchSettings();
			var lineBottom = editor.GetLineBottom(doc.Line);
			var extended = ExpressionCollection.ParseExpression(watchSettings, expr, _Root.core.debugger, null, _Root.core.debugger);
			// When parsing yields null, the previous tooltip reference is kept. A new tooltip
			// receives the debugger's current evaluation epoch.
			if (extended != null)
				_Tooltip = new TooltipPopup(extended, new EditorPopupHost(editor), lineBottom, expr, watchSettings, e, _Root.core.debugger.EvaluationEpoch);
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(this, ex, "Failed to create debugger tooltip");
		}
	}

	private void TryNavigateToSource(object sender, DisassemblyStateArgs e)
	{

		// This runs on every execution-state change, even while the view is hidden. With no
		// session source the bar warns that the target is running; otherwise the warning is
		// cleared.
		Status?.SetWarning((_DebugSessionModel.SessionSource == null) ? "No disassembly while the target is running" : null);

		// Navigation happens only when the viewer is visible, and only on a Stopped state.
		if (!_Presenter.IsEffectivelyVisible)
			return;

		var de = e as DisassemblyStateArgs.Stopped;

		if (de == null)
			return;

		// Clearing the pending location makes ShowSource navigate even when the new block matches
		// the last location shown.
		_PendingLocation = null;
		// With no active frame or no block, the listing stays where it is.
		var block = _DebugSessionModel.GetActiveFrame()?.GetInfo().Block;
		if (block != null)
			ShowSource(new AddressExpression.AtAddress((AddressInfo)block));
	}

	private void ToggleBreakpoint(IDebugLine line, PortableKeyModifiers modifiers)
	{
		_Root.core.debugger.Breakpoints.ToggleLocationWithModifiers(DebugExpressionHelper.GetPosition(_Model?.GetLine(line.GetLineNumber())), _Editor.GetPortableKeyModifiers());
	}

	public bool NeedsCloseConfirmation() => false;

	public string DocumentName => "Disassembly";

	public void ShowSource(AddressExpression disp)
	{
		if (disp == null)
			return;

		// The first call that finds a current target builds the model and attaches it to the
		// viewer. It hooks the snapshot and view-change handlers, registers disassembly and
		// breakpoint commands on the model's node, and binds the navigation bar. Without a target
		// the model stays null and the ShowLocation call below does nothing.
		if (_Model == null)
		{
			var target = _DebugSessionModel.CurrentTarget;
			if (target != null)
			{
				_Presenter.Document = _Model = new DisassemblyDocument(SystematicNode.AddChild("Document", null), target, disp, _Root.core.debugger, null);
				_Model.AddSnapshotHandler(OnSnapshotChanged);
				_Model.AddViewChangedHandler(CloseTooltip);
				ErrorReporter.RegisterCommandTarget(_Model.SystematicNode, _DebugSessionModel.CreateDisassemblyTargets(_Model), CommandFlags.None);
				ErrorReporter.RegisterCommandTarget(_Model.SystematicNode, _DebugSessionModel.Breakpoints.CreateDisassemblyCommands(_Model), CommandFlags.None);
				Status?.AttachDocument(_Model);
			}
		}

		// A location equal to the pending one is ignored; any other location becomes pending and
		// is passed to the model.
		if (_PendingLocation?.IsSameLocation(disp) ?? false)
			return;

		_PendingLocation = disp;
		_Model?.ShowLocation(disp, true);
	}

	private void OnSnapshotChanged(ExecutionState state)
	{
		// Each snapshot from the model replaces the Auto-Watch state, and the session manager is
		// asked to refresh auto watches from this document.
		Snapshot = state;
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
		// Only a debug-stop lifecycle event invalidates the document.
		if (e is DebugLifecycleEventArgs.DebugStopped)
			Invalidated?.Invoke();
	}
}
