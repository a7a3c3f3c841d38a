/*
 * Presents one project document as a dockable editor tab and ties it to the debugger, search,
 * navigation history, language services and a shared cache of view state. The factory builds an
 * editor pane and one DocumentPresenter per document host. The constructor only records
 * collaborators and subscribes to rename and unsaved-state events. The editor, with its bars,
 * layers and command targets, is built lazily by StartupEditorPresenter when the control is
 * requested, the tab becomes visible or focused, or a caller needs the editor. Dock actions then
 * attach or release augmentations, record view time, and dispose the presenter at the Linking
 * stage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.IO;
using System.Diagnostics;
using Dravidor.DockingFramework;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Framework.DocumentSystem;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.IDE.Framework.ProjectSystem;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Editor.Coordinates;
using Dravidor.IDE.Framework.Languages.EditorExtensions;
using GardaTec.Debugging.Watch;
using Dravidor.IDE.GUI.ToolWindows;
using DravidorDevTools.Debugging;
using GardaTec.Search;
using Dravidor.IDE.GUI.Search;
using Dravidor.ObjectSystem;
using Dravidor.IDE.GUI.EditorExtensions;
using Dravidor.IDE.GUI.DialogWindows;
using GardaTec.Suggestions;
using GardaTec.Debugging.ToolWindows;

namespace Dravidor.IDE.GUI.Documents.Presenters
{
    public partial class DocumentPresenter : DockableContent, IUndoableDocument, IDockableProjectDocument, IDockableDocumentView, IActivatable, IFocusAware, IDisposable, DockableDocument, IDockableTab, IFullyLoadableDocument
    {
        /// <summary>
        /// Created only when the language state exposes a semantic outline; otherwise it stays
        /// null, and AddNavigationBarAttachment then returns null.
        /// </summary>
        ModularNavigationBar.ModelImpl _NavigationBar;

        /// <summary>
        /// Null until StartupEditorPresenter runs PrepareCommandTargets; handlers that can fire
        /// before that reach it through null-conditional access.
        /// </summary>
        AdvancedEditorPresenter _Editor;
        /// <summary>
        /// Once set, StartupEditorPresenter no longer retries setup, and Control returns a failure
        /// stub that carries this exception.
        /// </summary>
        Exception _PresenterStartupException;
        readonly ColorRegistry _TokenColors;
        readonly EditorDocument5 _Pane;
        readonly IProjectDocument _Document;
        readonly IDocumentView _View;
        readonly IDockableDocumentHost _Host;
        readonly IEditingParametersSink _EditingParameters;
        readonly DocumentPresenterFactory _Factory;
        /// <summary>
        /// Start of the current viewing interval; OnDockAction reports the elapsed time and then
        /// resets it.
        /// </summary>
        DateTime _OpenedTime;
        readonly DocumentStateCache _StateCache;
        DocumentLineTracker.DocumentBinding _LineBinding;
        /// <summary>
        /// Collects the escape-dismissable attachments added in PrepareCommandTargets, where it is
        /// also registered as a command target.
        /// </summary>
        EscapeBroker _EscapeBroker = new EscapeBroker();
        EditorBarAttachment _BarAttachment;
        /// <summary>
        /// Registration with the shared document-state cache, released in Dispose.
        /// </summary>
        IDisposable _StateRegistration;
        DocumentSearchProvider.DocumentCommandTarget _SearchCommandTarget;
        DocumentPresenterCommandTarget _CommandTarget;
        /// <summary>
        /// Held while the tab is in any load stage other than Linking or Compiling; see
        /// OnDockAction.
        /// </summary>
        IDisposable _AugmentationLifetime;
        NavigationHistoryTracker _HistoryTracker;
        TooltipPopup _DebuggerTooltip;
        /// <summary>
        /// Created for the first debugger tooltip and reused for later ones.
        /// </summary>
        EditorPopupHost _PopupHost;

        public EditorDocument5 Pane => _Pane;

        public override object Tooltip => DocumentObject.FullPath.FullPath;

        /// <summary>
        /// Layout serialization stores only a view definition for this document, wrapped in an
        /// element named Document.
        /// </summary>
        public override XmlElement GetDefinition(LayoutNameRegistry ctx) => ConfigSerializer.Wrap(new MainController.DocumentViewDefinition(DocumentObject), "Document", false);

        public IProjectDocument DocumentObject => _Document;

        /// <summary>
        /// Closing is refused when the base refuses, when the change-review tracker declines
        /// pending session edits, or when the user cancels the save prompt. The prompt's nullable
        /// answer decides the outcome: null cancels, true saves and then closes, and false closes
        /// without saving.
        /// </summary>
        public override bool CanClose()
        {
            if (!base.CanClose())
                return false;

            // DocumentModel stays null until the editor has been started, so a tab that was never
            // shown skips the review check.
            var model = DocumentModel;
            if (model != null && model.Context2?.Tracker?.ConfirmPendingSessionEdits() == false)
                return false;

            if (DocumentObject.IsUnsaved)
            {
                var res = DocumentConfirmationDialog.Run(_Factory.workbench.Owner, DocumentConfirmationDialog.SaveProfile, new NamedItem[] { new NamedItem(DocumentObject.FullPath.FileName) });
                if (res == null)
                    return false;

                if (res == true)
                    DocumentObject.Save(new DocumentPath());
            }

            return true;
        }

        /// <summary>
        /// Language-service state for the document. It is assigned near the end of
        /// PrepareCommandTargets and stays null when the language system creates none.
        /// </summary>
        public IDocumentStateStore DocumentModel { get; private set; }

        public string GetDocumentText()
        {
            // Reads the whole text straight from the pane's model, so it works before the editor
            // presenter has been built.
            return TextExtractor.GetText(Pane.GetModel(), SourceRange.EntireDocument);
        }

        /// <summary>
        /// Builds no editor here; construction is deferred to StartupEditorPresenter. The base node
        /// is a child named Presenter under the host's node. The rename and unsaved-state
        /// subscriptions made here are removed in Dispose.
        /// </summary>
        public DocumentPresenter(DocumentPresenterFactory factory, IDocumentView view, IDockableDocumentHost host, EditorDocument5 pane, IEditingParametersSink editingParameters)
            : base(host.SystematicNode.AddChild("Presenter", null), DockableObjectLocation.DocumentInMainWindow())
        {
            _EditingParameters = editingParameters;
            _Document = host.Document;
            DocumentObject.Renamed += DocumentRenamed;
            _Pane = pane;
            Icon = FileTreeIcons.TextFile;
            // The status icon is the underlying file's kind when the document is file-backed and
            // that file is hashable; otherwise it is null.
            StatusIcon = ((host.Document as IFileBacked)?.UnderlyingFile as IHashableFile)?.Kind;

            _View = view;
            _Host = host;
            _Factory = factory;
            _TokenColors = factory.workbench.tokenColorRegistry;
            _OpenedTime = DateTime.Now;
            _StateCache = factory.workbench.core.workspace.DocumentStates;
            DocumentObject.IsUnsavedChanged += _Document_IsUnsavedChanged;
            _View.Attach(this);
            UpdateTabText();
        }

        /// <summary>
        /// Builds the editor and every feature tied to it. It runs through StartupEditorPresenter,
        /// which records any exception thrown here. Steps that depend on optional services are
        /// skipped when those services return null: the history tracker, the debugger line binding
        /// and the language state.
        /// </summary>
        void PrepareCommandTargets()
        {
            // The command targets go on the node of the document window that shows the pane.
            var systematicNode = (ISystematicNode)_Host.SystematicNode;
            ErrorReporter.RegisterCommandTarget(systematicNode, _CommandTarget = new DocumentPresenterCommandTarget(this), CommandFlags.None);
            ErrorReporter.RegisterCommandTarget(systematicNode, new GoToCommandTarget(this), CommandFlags.None);

            // The handler is added before the history tracker exists, hence the null-conditional.
            // Each caret move passes the new position and its reason to the tracker and closes any
            // open debugger tooltip.
            Pane.GetCaret().AddCaretMovedHandler((sender, e) =>
            {
                _HistoryTracker?.Update(Pane.GetCaret().GetPosition(), e.Reason);
                _DebuggerTooltip?.Close();
            });

            // With no history service there is no tracker, and the historical navigation command
            // target is not registered.
            _HistoryTracker = _Factory.workbench.core.History?.CreateTracker(DocumentObject, Pane.GetCaret().GetPosition());
            if (_HistoryTracker != null)
                ErrorReporter.RegisterCommandTarget(systematicNode, new HistoricalNavigationCommandTarget(this, _Factory.workbench.core.History), CommandFlags.None);

            // Kept in a local so DiffOverlayController can restore it as the left overlay when a
            // review session ends.
            ScrollBarOverlay lineStatusOverlay = OverlayFactory.CreateScrollBarOverlay<TextLineStatusKind>(_Factory.workbench.Owner, Pane.GetLineStatusTags());
            _Editor = new AdvancedEditorPresenter(Pane, (AdvancedEditorPresenter.AdvancedEditorPresenterFlags)3)
            {
                HighlightEditedLine = true,
                LeftScrollBarOverlay = lineStatusOverlay,
                EnableTooltipManager = true,
                ContextMenu = new Avalonia.Controls.ContextMenu(),
                TokenColors = _TokenColors,
                ScrollToEndProportion = 1
            };

            // Bit value 2 of the host document's StateFlags switches the editor to read-only.
            if (((int)_Host.Document.StateFlags & 2) != 0)
                _Editor.IsReadOnly = true;

            // Both debugger subscriptions are removed in Dispose.
            _Factory.workbench.core.debugger.StateChanged += OnDebugLifecycleChanged;
            _Factory.workbench.core.debugger.ExecutionStateChanged += OnDisassemblyStateChanged;

            var editorHost = new DocumentEditorHost(this, Pane, _Factory.workbench);
            // The search command target is kept so ApplyEdit can open the search view later.
            ErrorReporter.RegisterCommandTarget(systematicNode, _SearchCommandTarget = _Factory.workbench.core.searchManager.CreateCommandTarget(editorHost), CommandFlags.None);

            // Escape goes through the broker, which holds the selection-clearing attachment and
            // the language system's refresh listener.
            ErrorReporter.RegisterCommandTarget(systematicNode, _EscapeBroker, CommandFlags.None);
            _EscapeBroker.RegisterDismissableAttachment(new SelectionClearAttachment(Pane));
            _EscapeBroker.RegisterDismissableAttachment(_Factory.workbench.core.LanguageSystem.RefreshListener);

            // May return null; each language-driven feature below is guarded on it.
            IDocumentStateStore documentState = _Factory.workbench.core.LanguageSystem.CreateDocumentState(_Host, Pane, this, _Editor, _EditingParameters);
            // Passes a callback that fills the menu from the workbench, with the editor's document
            // as focus context, instead of building the menu here.
            ContextMenuBinder.BindContextMenu(_Editor, menu => _Factory.workbench.PopulateContextMenu2(menu, (IFocusAware)_Editor.Document));

            // The same status bar is handed to DiffOverlayController, which switches its review
            // mode on and off.
            var statusBar = new LineStatusMarginBar(_Editor, _Factory.workbench.elementColorRegistry.GetColors<TextLineStatusKind>());
            _Editor.AddEditorBar(statusBar, false);
            _Editor.AddEditorBar(new OutlineBarControl(_Editor), false);

            // CreateDocumentCommands registers the document's breakpoint commands and binds it to the
            // debugger; the breakpoint margin, current-line and inline-annotation layers follow the
            // binding, and later uses of _LineBinding are null-guarded.
            _LineBinding = _Factory.workbench.core.debugger.CreateDocumentCommands(_Host.Document, Pane, out DocumentBreakpointLocation breakpointLocation);
            if (_LineBinding != null)
            {
                var margin = new BreakpointMarginControl(_Factory.workbench.Owner, _Editor, breakpointLocation, _Factory.workbench.core.debugger.Breakpoints);
                // A margin click toggles a breakpoint at the clicked line, passing along the
                // current key modifiers, and uses the toggle's result as the click's handled flag.
                margin.MarginClicked += (control, args) =>
                    args.Handled = _Factory.workbench.core.debugger.Breakpoints.ToggleAtWithModifiers(_Host.Document.FullPath, args.LineNumber, _Editor.GetPortableKeyModifiers());
                _Editor.AddEditorBar(margin, true);
                _Editor.AddCustomElementSource(new CurrentLineLayoutProvider(_Editor, breakpointLocation));
                _Editor.AddCustomElementSource(new InlineAnnotationLayerProvider(_Editor, breakpointLocation));
                // Any change in the binding repaints the whole editor so the margin and both
                // layers show it.
                _LineBinding.Changed += (sender, e) => _Editor.InvalidateEverything();
            }

            _Editor.ProvideTooltipContent += HandleEditorTooltipRequest;

            if (documentState != null)
            {
                // Underlines feed both the right scroll bar overlay and an inline layer drawn with
                // the factory's shared underline styles.
                UnderlineProvider underlines = documentState.Layout;
                if (underlines != null)
                {
                    _Editor.RightScrollBarOverlay = OverlayFactory.CreateScrollBarOverlay<CommonUnderlineType>(_Factory.workbench.Owner, Pane.CreateTagSource<CommonUnderlineType>(underlines.Highlights));
                    _Editor.AddCustomElementSource(new UnderlineLayerProvider(underlines, _Factory.underlineStyles));
                }

                if (documentState.Context2 != null)
                {
                    // The controller is not stored; its subscription to the review model's
                    // StateChanged event keeps it reachable for as long as the model is.
                    ChangeReviewModel reviewModel = documentState.Context2;
                    new DiffOverlayController(_Editor, reviewModel, statusBar, lineStatusOverlay, Pane, _Factory);
                    _Editor.AddCustomElementSource(new LayerHighlights(_Editor, _Factory.workbench.advancedHighlightKind));
                    _Editor.AddCustomElementSource(new ReviewDecorationProvider(_Editor, _Factory.workbench.advancedHighlightKind));
                }

                if (documentState is IContextHost contextHost)
                {
                    SemanticOutline2 outline = contextHost.Context3;
                    if (outline != null)
                    {
                        // The bar is kept in _NavigationBar so attachments can be added to it
                        // later and Dispose can release it.
                        _Editor.AddEditorBar(_NavigationBar = new ModularNavigationBar.ModelImpl(this, documentState, outline), false);
                        _LineBinding?.AddBreakpoint(outline);
                    }

                    contextHost.ContextChanged += OnContextChanged;
                    // Called once directly so the current context owner gets its bars without
                    // waiting for the first change event.
                    OnContextChanged(contextHost, contextHost.Owner);
                }

                documentState.HintsChanged += OnStateStoreNotification;
            }

            // Assigned after all features are wired; until this point DocumentModel is null.
            DocumentModel = documentState;

            // The callback gives the cache a snapshot of the view: first visible line, caret line
            // and caret character offset, to which the language state adds its part through
            // Restore. The cache returns any state it already held for this path in loadedState.
            _StateRegistration = _StateCache.Track(DocumentObject.FullPath, out PersistentDocumentState loadedState, () =>
            {
                SourceCoordinates caret = Pane.GetCaret().GetPosition();
                var state = new PersistentDocumentState(DocumentObject.FullPath, Pane.GetView().GetScroller().GetFirstVisibleLine(), caret.Line, caret.CharOffset);
                documentState?.Restore(ref state);
                return state;
            });

            if (loadedState.Path.IsValid)
            {
                try
                {
                    Pane.GetView().GetScroller().ScrollToLine(loadedState.FirstVisibleLine);

                    if (loadedState.CaretLine < Pane.GetModel().GetLineCount())
                    {
                        var caretOffset = loadedState.CaretOffset;
                        var lineLength = Pane.GetModel().GetLine(loadedState.CaretLine).GetEndOffset();
                        if (caretOffset > lineLength)
                            caretOffset = lineLength;
                        Pane.GetCaret().MoveTo(new SourceCoordinates(loadedState.CaretLine, caretOffset), ScrollToFlags.EnsureLineIsVisible);
                    }
                    documentState?.Save(loadedState);
                }
                catch
                { }
            }

            // Applies the debugger-dependent tooltip delay now that the editor exists.
            UpdateTooltipDelay();
        }

        /// <summary>
        /// Only SessionStopped is handled: it removes any line-attached expression overlay by
        /// passing a null overlay and line -1.
        /// </summary>
        private void OnDisassemblyStateChanged(object sender, DisassemblyStateArgs e)
        {
            if (e is DisassemblyStateArgs.SessionStopped)
                _Editor?.SetLineAttachedOverlay(null, -1);
        }

        /// <summary>
        /// Does nothing unless the debugger is active. Parses the expression with fresh watch
        /// settings and attaches its child nodes as an overlay under the given line. Failures are
        /// reported, not thrown.
        /// </summary>
        public void ShowDebugTooltip(int line, string expression)
        {
            if (_Factory.workbench.core.debugger.IsActive)
            {
                try
                {
                    LiveWatchExpression watch = _Factory.workbench.CreateWatchSettings();
                    DebugExpressionNode node = ExpressionCollection.Parse(watch, expression, _Factory.workbench.core.LanguageSystem, null, _Factory.workbench.core.debugger);
                    _Editor.SetLineAttachedOverlay(new LineAttachedExpressionList.ModelImpl(node.Children, watch), line);
                }
                catch (Exception ex)
                {
                    ErrorReporter.ReportException(this, ex, "Failed to create debugger tooltip");
                }
            }
        }

        /// <summary>
        /// Resolves the hovered spot to source coordinates, then shows either a debugger watch
        /// tooltip or the description of a named reference. An open debugger tooltip blocks new
        /// requests. With no active debug session, mouse hovers are ignored, and keyboard-triggered
        /// requests can only reach the reference branch.
        /// </summary>
        private void HandleEditorTooltipRequest(object sender, MouseSource e)
        {
            if (_DebuggerTooltip?.State == TooltipPopup.TooltipState.Open)
                return;

            if (!e.IsKeyboardTriggered && !_Factory.workbench.core.debugger.IsActive)
                return;

            // The pixel point becomes a visual position and then, through the text view, source
            // coordinates. If either stage gives an invalid result, the request ends.
            var point = e.MouseArgs.GetPosition(_Editor);

            ReviewMarker textPosition = _Editor.PixelCoordinatesToVisualPosition(point);

            if (!textPosition.IsValid())
                return;

            SourceCoordinates clickCoordinates = ((ITextView)Pane.GetView()).VisualToSource(textPosition);

            if (!clickCoordinates.Valid)
                return;

            var model = DocumentModel;

            // Rejects points far from the text they resolve to. With a monospace width of 8 the
            // limit is 16, so a pointer at X 300 whose coordinates render at X 250 is 50 away and
            // is ignored. A missing translation becomes the default point.
            var updateLocationInPixels = _Editor.TranslateCoordinatesToPosition(clickCoordinates).GetValueOrDefault();

            if (Math.Abs(point.X - updateLocationInPixels.X) > _Editor.GlyphFactory.MonospaceWidth * 2)
                return;

            if (_Factory.workbench.core.debugger.IsActive)
            {
                // When the language state maps the position to a watch request, this branch always
                // returns, whether or not a popup is shown. A null request falls through to the
                // reference tooltip.
                WatchRequestSink watchRequest = model?.MapPosition(clickCoordinates);
                if (watchRequest != null)
                {
                    try
                    {
                        var expression = watchRequest.GetExpression(true);
                        if (expression == null)
                            return;

                        // Skips rebuilding when the same expression is already shown for the
                        // current evaluation epoch and the popup reports it should stay open.
                        if (expression == _DebuggerTooltip?.ExpressionText &&
                            _DebuggerTooltip?.Level == _Factory.workbench.core.debugger.EvaluationEpoch &&
                            (_DebuggerTooltip?.ShouldRemainOpen() ?? false))
                            return;

                        LiveWatchExpression watch = _Factory.workbench.CreateWatchSettings();
                        DebugExpressionNode node = ExpressionCollection.Parse(watch, expression, _Factory.workbench.core.LanguageSystem, null, _Factory.workbench.core.debugger);
                        // The popup is anchored at the bottom of the hovered visual line.
                        double? tokenLocation = _Editor.GetLineBottom(textPosition.Line);
                        if (node != null)
                            _DebuggerTooltip = new TooltipPopup(node, _PopupHost ??= new EditorPopupHost(_Editor), tokenLocation, expression, watch, e, _Factory.workbench.core.debugger.EvaluationEpoch);
                    }
                    catch (Exception ex)
                    {
                        ErrorReporter.ReportException(this, ex, "Failed to create debugger tooltip");
                    }

                    return;
                }
            }

            // Reached when no debugger is active or no watch request was produced. The language
            // state may resolve the position to a named reference, and its description is shown.
            var documentRequest = new DocumentChangedEventArgs(textPosition, clickCoordinates);

            if (model?.CreateDocument(documentRequest) is INamedReference reference)
            {
                e.ShowTooltip(new EditorPopupPresenter(reference.Description));
            }

            // The element under the mouse is redrawn whether or not a tooltip was shown.
            var panel = e.GetElementUnderMouse() as FrameworkElement;
            if (panel != null)
                panel.InvalidateVisual();
        }

        /// <summary>
        /// Starting or ending a debug session changes the tooltip delay and drops any line overlay.
        /// </summary>
        private void OnDebugLifecycleChanged(object sender, DebugLifecycleEventArgs e)
        {
            UpdateTooltipDelay();
            _Editor?.SetLineAttachedOverlay(null, -1);
        }

        /// <summary>
        /// Uses a delay of 200 while the debugger is active and passes null otherwise; before the
        /// editor exists the call has no effect.
        /// </summary>
        private void UpdateTooltipDelay()
        {
            if (_Factory.workbench.core.debugger.IsActive)
            {
                _Editor?.SetTooltipDelay(200);
                return;
            }

            _Editor?.SetTooltipDelay(default(int?));
        }

        /// <summary>
        /// Replaces the extension bar attachment. The old attachment is always disposed first, and
        /// a new one is created only for a non-null provider. The provider's subscription is stored
        /// on the attachment, so disposing the attachment also ends the subscription.
        /// </summary>
        private void OnContextChanged(IContextHost host, ContextOwner provider)
        {
            DisposeHelper.Dispose(ref _BarAttachment);
            if (provider != null)
            {
                var attachment = new EditorBarAttachment(this, host.CreateSession());
                attachment.BarSubscription = provider.Subscribe(attachment);
                _BarAttachment = attachment;
            }
        }

        /// <summary>
        /// An outline-changed notification opens a suggestion list as a completion popup at the
        /// controller's anchor. An edit-result notification shows an argument hint. Any other
        /// notification is ignored.
        /// </summary>
        private void OnStateStoreNotification(IDocumentStateStore sender, EventArgs e)
        {
            if (e is SourceEventArgs.OutlineChangedEventArgs outlineArgs)
            {
                ISuggestionOutline outline = outlineArgs.Outline;
                var popup = new SmartSuggestionListPopup(outline, _Factory.workbench.Owner, 200);
                _Editor.ShowCompletionPopup(new CompletionPopupRequest(popup.Controller, popup.Controller.Anchor));
                return;
            }

            if (e is SourceEventArgs.EditResultEventArgs editArgs)
                _Editor.ShowArgumentHint(editArgs.Result);
        }

        public IEditorLayout ProjectReference => _Host.Layout;

        /// <summary>
        /// Copies the full path as text; a missing clipboard or any exception silently leaves the
        /// clipboard unchanged.
        /// </summary>
        private void CopyFullPath()
        {
            try
            {
                var clipboard = ClipboardService.TryCreate(Control);
                if (clipboard == null)
                    return;

                clipboard.SetText(_Document.FullPath.FullPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the file selected in Explorer when it exists, otherwise opens the parent folder if
        /// that exists, and otherwise does nothing. A document with a TargetID throws inside the
        /// try, which the catch absorbs, so nothing opens.
        /// </summary>
        private void OpenContainingFolder()
        {
            try
            {
                if (_Document.FullPath.TargetID != null)
                    throw new Exception($"Cannot open {_Document.FullPath}. The file is not located on the current machine.");

                string folder = _Document.FullPath.Parent().FullPath;
                string file = _Document.FullPath.FullPath;

                if (File.Exists(file))
                {
                    Process.Start("explorer.exe", "/select,\"" + file + "\"");
                }
                else if (Directory.Exists(folder))
                {
                    Process.Start(folder);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The tab title is the file name, with an asterisk added while unsaved, so main.c becomes
        /// main.c*. It is refreshed on construction, on unsaved-state changes and on rename.
        /// </summary>
        void UpdateTabText()
        {
            if (_Document.IsUnsaved)
                TabText = _Document.FullPath.FileName + "*";
            else
                TabText = _Document.FullPath.FileName;
        }

        void _Document_IsUnsavedChanged(IProjectDocument sender, EventArgs e)
        {
            UpdateTabText();
        }

        public object DockableDocument => this;

        /// <summary>
        /// Asking for the control starts the editor on first access; if startup failed, a stub
        /// showing the recorded exception is returned instead.
        /// </summary>
        public override object Control
        {
            get
            {
                return StartupEditorPresenter() ?? (object)new FailedDockableObjectStub(_PresenterStartupException, _Factory.workbench.Owner);
            }
        }

        /// <summary>
        /// Runs PrepareCommandTargets only while no editor exists and no failure is recorded. After
        /// either outcome it returns _Editor as it stands, without retrying.
        /// </summary>
        AdvancedEditorPresenter StartupEditorPresenter()
        {
            if(_Editor==null && _PresenterStartupException==null)
                try
                {
                    PrepareCommandTargets();
                }
                catch(Exception ex)
                {
                    _PresenterStartupException = ex;
                }

            return _Editor;
        }

        /// <summary>
        /// Focused or visible tabs start the editor, and the view's document receives the focus
        /// state on every action.
        /// </summary>
        public override void OnDockAction(DockPosition action)
        {
            base.OnDockAction(action);
            FocusState kind = DockActionExtensions.ToDockActionKind(action);

            if (kind == FocusState.Focused || kind == FocusState.Visible)
                StartupEditorPresenter();

            _View.Document.Select(kind);

            // Linking and Compiling release the augmentation attachment. Any other stage attaches
            // one if none is held and the editor can be obtained, which may start the editor.
            if (action.State == LoadStage.Linking || action.State == LoadStage.Compiling)
                DisposeHelper.Dispose(ref _AugmentationLifetime);
            else if (_AugmentationLifetime == null)
            {
                var presenter = StartupEditorPresenter();
                if (presenter != null)
                    _AugmentationLifetime = _Factory.workbench.augmentationManager.AttachDocument(this, presenter);
            }

            // When pinned or locked, or at Done: history tracking pauses, the time since
            // _OpenedTime is recorded as view time, this presenter becomes the active document,
            // and the timer restarts. Nothing after this step runs.
            if (action.IsPinnedOrLocked || action.State == LoadStage.Done)
            {
                _HistoryTracker?.Deactivate();
                _Factory.workbench.busyScope.RecordViewTime(DocumentObject, DateTime.Now - _OpenedTime);
                _Factory.workbench.core.activeDocument.Set(this, null);
                _OpenedTime = DateTime.Now;
                return;
            }

            // The Linking stage disposes the whole presenter, after the augmentation release
            // above.
            if (action.State == LoadStage.Linking)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Releases the augmentation, navigation bar, line binding, history tracker, state
        /// registration, view and editor document. It also removes the rename, unsaved-state and
        /// debugger subscriptions. The null-conditionals cover a presenter whose editor never
        /// started.
        /// </summary>
        public override void Dispose()
        {
            DisposeHelper.Dispose(ref _AugmentationLifetime);
            DisposeHelper.Dispose(ref _NavigationBar);
            DisposeHelper.Dispose(ref _LineBinding);
            ((IDisposable)_HistoryTracker)?.Dispose();
            _StateRegistration?.Dispose();
            _View.Dispose();
            _Editor?.Document?.Dispose();
            // Asks the change-review tracker to close when the language state has one.
            DocumentModel?.Context2?.Tracker?.RequestClose();
            DocumentObject.Renamed -= DocumentRenamed;
            DocumentObject.IsUnsavedChanged -= _Document_IsUnsavedChanged;
            _CommandTarget?.Detach();
            _Factory.workbench.core.debugger.StateChanged -= OnDebugLifecycleChanged;
            _Factory.workbench.core.debugger.ExecutionStateChanged -= OnDisassemblyStateChanged;

            base.Dispose();
        }

        void DocumentRenamed(DocumentInfo2 sender, DocumentRenamedEventArgs args)
        {
            UpdateTabText();
        }

        /// <summary>
        /// Starts the editor first so the caret moves on a fully wired pane; the move centres the
        /// target and asks for no history record.
        /// </summary>
        public void GoToCoordinates(SourceCoordinates coordinates)
        {
            StartupEditorPresenter();
            Pane?.GetCaret().MoveTo(coordinates, ScrollToFlags.Center | ScrollToFlags.NoHistoryRecord);
        }

        /// <summary>
        /// Null when the editor cannot be started.
        /// </summary>
        public IUndoStateReference GetUndoStateReference()
        {
            return StartupEditorPresenter()?.CreateUndoStateReference();
        }

        /// <summary>
        /// Opens the search view for the given source, passing a null flag. It returns null while
        /// the search target does not exist, which is the case before the editor starts.
        /// </summary>
        public ISearchSource ApplyEdit(ISearchSource source)
        {
            return _SearchCommandTarget?.Show(default(bool?), source);
        }

        /// <summary>
        /// Null when no navigation bar was created.
        /// </summary>
        public IDisposable AddNavigationBarAttachment(INavigationBarAttachment attachment)
        {
            return _NavigationBar?.AddAttachment(attachment);
        }

        /// <summary>
        /// Loading fully means starting the editor; once the editor has been built or startup has
        /// failed, this call does nothing further.
        /// </summary>
        public void EnsureDocumentIsFullyLoaded()
        {
            StartupEditorPresenter();
        }

        /// <summary>
        /// Pushes the full current text to the breakpoints of the debugger line binding. It does
        /// nothing without a binding or breakpoints, and passes null text when the pane has no
        /// model.
        /// </summary>
        internal void UpdateSessionText()
        {
            var binding = _LineBinding;
            if (binding == null)
                return;

            var breakpoints = binding.Breakpoints;
            if (breakpoints == null)
                return;

            var model = Pane?.GetModel();
            string text = model == null ? null : TextExtractor.GetText(model, SourceRange.EntireDocument);
            breakpoints.UpdateSourceText(text);
        }

        private void CopyFullPathMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CopyFullPath();
        }

        private void OpenContainingFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenContainingFolder();
        }

        /// <summary>
        /// Keeps the review header bar, the status bar's review mode and the left scroll bar
        /// overlay in step with the review model. It updates once at construction and again on each
        /// StateChanged.
        /// </summary>
        private class DiffOverlayController
        {
            readonly AdvancedEditorPresenter _Editor;
            readonly ChangeReviewModel _Model;
            readonly LineStatusMarginBar _StatusBar;
            readonly ScrollBarOverlay _DefaultOverlay;
            readonly EditorDocument5 _Pane;
            readonly DocumentPresenterFactory _Factory;
            EditorHeaderGrid _Header;

            public DiffOverlayController(AdvancedEditorPresenter editor, ChangeReviewModel model, LineStatusMarginBar statusBar, ScrollBarOverlay defaultOverlay, EditorDocument5 pane, DocumentPresenterFactory factory)
            {
                _Editor = editor;
                _Model = model;
                _StatusBar = statusBar;
                _DefaultOverlay = defaultOverlay;
                _Pane = pane;
                _Factory = factory;
                model.StateChanged += Model_StateChanged;
                UpdateState();
            }

            void UpdateState()
            {
                // With changes, the header is created once and its layout refreshed on each
                // update. Without changes, an existing header is cleared, removed and dropped, so
                // the next change creates a new one.
                var state = _Model.State;
                if (state.HasChanges)
                {
                    if (_Header == null)
                        _Editor.AddEditorBar(_Header = new EditorHeaderGrid(_Model), false);

                    _Header.Layout = state;
                }
                else if (_Header != null)
                {
                    _Header.Clear();
                    _Editor.RemoveEditorBar(_Header);
                    _Header = null;
                }

                // During a review session the left overlay shows diff tags; outside one it returns
                // to the line-status overlay passed in.
                _StatusBar.SetReviewActive(state.hasSession);
                _Editor.LeftScrollBarOverlay = !state.hasSession
                    ? _DefaultOverlay
                    : OverlayFactory.CreateDiffOverlay<DiffLineOverlayType>(_Pane.GetDiffTags<DiffLineOverlayType>(), new AdvancedScrollBar.DiffOverlayAttributeManager(_Factory.workbench.elementColorRegistry));
            }

            void Model_StateChanged(object sender, EventArgs e)
            {
                UpdateState();
            }
        }

        /// <summary>
        /// Adapter that gives the document search provider the presenter's host, pane, editor,
        /// escape broker and results window. Members that need the editor read the presenter's
        /// field at call time.
        /// </summary>
        private class DocumentEditorHost : DocumentSearchProvider.IDocumentSearchContext
        {
            DocumentPresenter _Presenter;
            readonly MainController _Controller;
            readonly EditorDocument5 _Pane;

            public DocumentEditorHost(DocumentPresenter presenter, EditorDocument5 pane, MainController controller)
            {
                _Presenter = presenter;
                _Pane = pane;
                _Controller = controller;
            }

            public IDockableDocumentHost Workspace => _Presenter._Host;

            public EditorDocument5 Navigation => _Pane;

            public AdvancedEditorPresenter Theme => _Presenter._Editor;

            public IActivatable Toolbar => _Presenter;

            public EscapeBroker EscapeBroker => _Presenter._EscapeBroker;

            public object GetSearchView(DocumentSearchModel model)
            {
                return new DocumentSearchOverlay(model);
            }

            public void ShowSearchResult(ISearchOperation operation)
            {
                // Results go to the search results tool window, which is made visible and given
                // the operation.
                _Controller.toolWindows.GetToolWindow<PortableToolWindowType, SearchResultsToolWindow.ModelImpl>(PortableToolWindowType.SearchResults, VisibilityMode.Visible, null).AttachSearchOperation(operation);
            }

            public void UpdateScrollMarks(ITagCollection<ScrollBarTagType> tags)
            {
                // Each call replaces the middle scroll bar overlay with one built from the new
                // tags.
                _Presenter._Editor.MidScrollBarOverlay = OverlayFactory.CreateScrollBarOverlay<ScrollBarTagType>(_Controller.Owner, Navigation.CreateTagSource<ScrollBarTagType>(tags));
            }
        }

        /// <summary>
        /// Escape-dismissable attachment that clears a non-empty selection.
        /// </summary>
        private class SelectionClearAttachment : IFlagsProvider
        {
            EditorDocument5 _Pane;

            public SelectionClearAttachment(EditorDocument5 pane)
            {
                _Pane = pane;
            }

            /// <summary>
            /// With an empty selection it returns Enabled and changes nothing. Otherwise it clears
            /// the selection by setting an invalid range and returns None, whatever the check
            /// argument is.
            /// </summary>
            public DisplayFlags GetFlags(bool check)
            {
                if (_Pane.GetCaret().GetSelection().IsEmpty)
                    return DisplayFlags.Enabled;

                _Pane.GetCaret().SetSelection(SourceRange.Invalid);
                return DisplayFlags.None;
            }
        }

        /// <summary>
        /// Hosts controls from an editor extension session as editor bars; OnContextChanged creates
        /// one per context owner.
        /// </summary>
        private class EditorBarAttachment : IEditorBarHost, IDisposable
        {
            DocumentPresenter _Presenter;
            readonly IEditorExtension _Source;

            public EditorBarAttachment(DocumentPresenter presenter, IEditorExtension source)
            {
                _Presenter = presenter;
                _Source = source;
            }

            public IBarSubscription BarSubscription { get; internal set; }

            public IEditorExtension Source => _Source;

            /// <summary>
            /// Only Avalonia controls are accepted, and anything else returns null. The returned
            /// disposer removes the bar again.
            /// </summary>
            public IDisposable AttachToElement(object element, bool placeFirst)
            {
                if (element is Avalonia.Controls.Control frameworkElement)
                {
                    var bar = new HostedElementBar(frameworkElement);
                    placeFirst = true;
                    _Presenter._Editor.AddEditorBar(bar, !placeFirst);
                    return new DisposeHelper(() => _Presenter._Editor.RemoveEditorBar(bar));
                }

                return null;
            }

            /// <summary>
            /// Ending the provider subscription is its only cleanup; bars added through
            /// AttachToElement are removed by their own disposers.
            /// </summary>
            public void Dispose()
            {
                ((IDisposable)BarSubscription)?.Dispose();
                BarSubscription = null;
            }

            public void FocusEditor()
            {
                _Presenter._Editor.FocusOnTextArea();
            }

            /// <summary>
            /// Wraps an extension control as an editor bar with the default edge and order 99.
            /// </summary>
            private class HostedElementBar : IEditorBar
            {
                readonly Avalonia.Controls.Control _Control;

                public HostedElementBar(Avalonia.Controls.Control control)
                {
                    _Control = control;
                }

                public Avalonia.Controls.Control Control => _Control;

                public PortableDirection Edge => default(PortableDirection);

                public int Order => 99;
            }
        }

        /// <summary>
        /// Creates one presenter per document host. All presenters it creates share its workbench
        /// and its single underline style set.
        /// </summary>
        public class DocumentPresenterFactory : IPresenterFactory<IDockableDocumentHost>
        {
            public readonly MainController workbench;
            public readonly MruBrushDispenser<CommonUnderlineType> underlineStyles;

            public DocumentPresenterFactory(MainController controller)
            {
                workbench = controller;
                underlineStyles = controller.elementColorRegistry.CreateStyleSet<CommonUnderlineType>("Underlines", ColorStyleKind.Underline);
            }

            public IDockableDocumentView CreatePresenter(IDocumentView view, IDockableDocumentHost host)
            {
                // The editing-parameters tracker is looked up by the document's full path and
                // handed to both the pane and the presenter.
                IEditingParametersSink editingParameters = workbench.core.LanguageSystem.semanticOutlineHost.GetTracker(view.Document.Document.FullPath);
                var pane = new EditorDocument5(host, host.Metadata, true, editingParameters, ErrorReporter.CreateLogger<DocumentChange>(workbench.core, default(DocumentChange)));
                return new DocumentPresenter(this, view, host, pane, editingParameters);
            }
        }
    }
}
