/*
 * Supplies the command targets that DocumentPresenter registers on its window node: save and
 * close, backward and forward history navigation, and a go-to dialog for a line or symbol. Each
 * target keeps a reference to the presenter and reaches the workbench through the presenter's
 * factory. The save/close target subscribes to the document's unsaved-state event when it is
 * constructed, and Detach must be called to remove that subscription.
 */
using System;
using Dravidor.ObjectSystem;
using Dravidor.IDE.GUI.DialogWindows;
using DravidorDevTools.Editor.Coordinates;

namespace Dravidor.IDE.GUI.Documents.Presenters
{
    public partial class DocumentPresenter
    {
        /// <summary>
        /// Keeps the availability of Save in step with the document's unsaved flag, so the UI can
        /// enable or disable the command without polling.
        /// </summary>
        private class DocumentPresenterCommandTarget : ISystematicCommandTargetWithStatus, ISystematicCommandTarget, IDocumentLifecycleCommands
        {
            DocumentPresenter _Presenter;

            public event StatusChangedHandler<ISystematicCommandTargetWithStatus> CommandStatusChanged;

            public DocumentPresenterCommandTarget(DocumentPresenter presenter)
            {
                _Presenter = presenter;
                _Presenter.DocumentObject.IsUnsavedChanged += _Document_IsUnsavedChanged;
            }

            void _Document_IsUnsavedChanged(IProjectDocument sender, EventArgs e)
            {
                // The command is named by the string "CanSave", so listeners re-query that
                // property whenever the unsaved flag flips.
                CommandStatusChanged?.Invoke(this, "CanSave", CanSave);
            }

            /// <summary>
            /// If this is skipped, the document's event keeps this target, and through it the
            /// presenter, reachable after the tab closes.
            /// </summary>
            internal void Detach() => _Presenter.DocumentObject.IsUnsavedChanged -= _Document_IsUnsavedChanged;

            public CommandAvailability CanSave
            {
                get
                {
                    // An unchanged document disables Save, for example right after a save clears
                    // the unsaved flag.
                    if (!_Presenter.DocumentObject.IsUnsaved)
                        return CommandAvailability.Disabled;
                    return CommandAvailability.Enabled;
                }
            }

            public void Save(CommandContext2 context)
            {
                bool cancel = false;
                // The review context can cancel the save through the ref flag; with no context,
                // saving goes ahead.
                _Presenter.DocumentModel?.Context2?.ConfirmSaveSettings(new MessageBoxService(_Presenter._Factory.workbench.Owner), ref cancel);
                if (cancel)
                    return;

                // Saving comes before the busy-scope notification, so the notification is only
                // reached after SaveDocument has returned.
                _Presenter._Factory.workbench.SaveDocument(_Presenter.DocumentObject);
                _Presenter._Factory.workbench.busyScope.NotifyDocumentSaved(_Presenter.DocumentObject);
            }

            public void Close(CommandContext2 context)
            {
                // Spot may be null when the tab is not docked anywhere; closing is then a no-op.
                _Presenter.Spot?.Close();
            }
        }

        [CommandGroup("Edit.History", CommandPathPrefix = "_Edit/Go to")]
        private class HistoricalNavigationCommandTarget : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
        {
            DocumentPresenter _Presenter;
            /// <summary>
            /// This history service is shared by all tabs, so GoTo can return a position in another
            /// document.
            /// </summary>
            readonly IDocumentHistory _History;

            public HistoricalNavigationCommandTarget(DocumentPresenter presenter, IDocumentHistory history)
            {
                _Presenter = presenter;
                _History = history;
            }

            [VisibleCommand("Previous Location", ToolbarItemPath = "Go Back")]
            public void GoBack(CommandContext2 context)
            {
                DoGoTo(NavigationDirection.Backward);
            }

            [VisibleCommand("Next Location", ToolbarItemPath = "Go Forward")]
            public void GoForward(CommandContext2 context)
            {
                DoGoTo(NavigationDirection.Forward);
            }

            /// <summary>
            /// A null result means there is no history in that direction. The history reference is
            /// held while navigating so the entry stays valid.
            /// </summary>
            void DoGoTo(NavigationDirection direction)
            {
                // Each call moves the history cursor one step in the given direction before the
                // target is inspected.
                var tp = _History.GoTo(direction);
                if (tp == null)
                    return;

                // The history reference is disposed when the using block ends, whichever branch
                // runs.
                using (tp.TakeHistoryReference())
                {
                    // Same document: the caret moves here without recording history. Otherwise the
                    // other file is opened at that line and column.
                    if (tp.GetDocument() == _Presenter.DocumentObject.FullPath)
                        _Presenter.GoToCoordinates(tp.GetPosition());
                    else
                        _Presenter._Factory.workbench.Open(tp.GetDocument(), tp.GetPosition().Line, tp.GetPosition().CharOffset, null, false);
                }
            }
        }

        [CommandGroup("Edit.GoTo", CommandPathPrefix = "_Edit/Go to")]
        private class GoToCommandTarget : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
        {
            DocumentPresenter _Presenter;

            public GoToCommandTarget(DocumentPresenter presenter)
            {
                _Presenter = presenter;
            }

            /// <summary>
            /// The caret only moves if the dialog returns valid coordinates; otherwise it stays
            /// where it was.
            /// </summary>
            [VisibleCommand("Line&slash;Symbol...")]
            public void GoToLocally(CommandContext2 ctx)
            {
                // The dialog gets the semantic outline only when the document model is an
                // IContextHost; otherwise it receives null.
                var model = new GoToLocalDialog.ModelImpl(_Presenter.Pane.GetModel(), (_Presenter.DocumentModel as IContextHost)?.Context3);
                // ShowModel returns the coordinates chosen in the dialog, typed as
                // SourceCoordinates.
                SourceCoordinates sc = _Presenter._Factory.workbench.Owner.ShowModel<SourceCoordinates>(model);
                // An invalid result means the dialog was cancelled.
                if (sc.Valid)
                    _Presenter.Pane.GetCaret().MoveTo(sc, ScrollToFlags.HighlightScrolledAreaMost);
            }
        }
    }
}
