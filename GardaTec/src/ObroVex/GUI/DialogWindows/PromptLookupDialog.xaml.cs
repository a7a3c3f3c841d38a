/*
 * Lets the user pick a prompt from earlier AI sessions in a modal list. Run builds ModelImpl and
 * shows it through the reporter. ModelImpl loads all session summaries on a background task and,
 * in the completion callback, wraps them as SessionNode rows and calls ApplyFilter. Typing in
 * Filter or clicking a column header reruns ApplyFilter, which sets FilteredSessionNodes for the
 * list. Double-clicking a row raises RequestClose with OK, and CompleteOrThrow then returns the
 * selected session's full prompt, or null for any other button or no selection.
 */
using Dravidor.Core.Tools;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable.Dialogs;
using ObroVex.Session;
using System;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.Core.Tasks;

namespace ObroVex.GUI.DialogWindows
{
    /// <summary>
    /// Interaction logic for PromptLookupDialog.xaml
    /// </summary>
    internal partial class PromptLookupDialog : UserControl
    {
        readonly ErrorReporter2 _Service;

        /// <summary>
        /// Leaves Model and the reporter null; the dialog path uses the private constructor
        /// instead.
        /// </summary>
        public PromptLookupDialog() : this(null, null) { }
        PromptLookupDialog(ErrorReporter2 service, ModelImpl model)
        {
            this.Model = model;
            this._Service = service;
            this.InitializeComponent();
        }

        public ModelImpl Model { get; }
        public static string Run(ErrorReporter2 service, AISessionHistoryStore historyManager, PromptLookupOptions options)
        {
            var model = new ModelImpl(service, historyManager, options);
            // Constructing the model starts the background load immediately, before the dialog is
            // shown.
            return service.ShowModel(model);
        }

        private void GridListBox_HeaderClicked(object sender, ColumnEventArgs e)
        {
            Model.SortBy(e.BindingPath);
        }

        private void GridListBox_MouseDoubleClick(object sender, TappedEventArgs e)
        {
            // Double-clicks that land on a column header are ignored, so header clicks sort
            // instead of committing.
            if ((e.Source as Avalonia.Visual)?.FindAncestorOfType<Avalonia.Controls.DataGridColumnHeader>(true) != null)
                return;
            Model.RequestCommit();
        }

        public partial class ModelImpl : Dravidor.Core.Tools.NotifyPropertyChangedImpl, IDialogModel<string>, IDialogModel2
        {
            readonly IRunningTask _LoadingTask;
            SessionNode[] _AllSessionNodes, _FilteredSessionNodes;
            SessionNode _SelectedSession;
            StatusReport _LoadingStatus;
            string _Filter, _SortKey;
            bool _InvertSortOrder;

            public ModelImpl(ErrorReporter2 service, AISessionHistoryStore historyManager, PromptLookupOptions options)
            {
                var captured = historyManager;

                // The first lambda lists every session, using int.MaxValue as the limit. The
                // second runs when that work ends and receives either the session array or an
                // error.
                _LoadingTask = service.Scheduler.RunBackgroundTaskWithInvokedCompleter(h => captured.ListSessions(int.MaxValue), (h, model, error) =>
                {
                    // An error replaces the loading report in LoadingStatus; if model is null,
                    // _AllSessionNodes becomes null and the list stays empty.
                    if (error != null)
                        LoadingStatus = new StatusReport(error);

                    _AllSessionNodes = model?.ArraySelect(e => new SessionNode(this, e));
                    ApplyFilter();
                });



                LoadingStatus = new StatusReport("Loading...", -1);
            }

            public SessionNode SelectedSession
            {
                get => _SelectedSession;
                set { _SelectedSession = value; OnPropertyChanged(nameof(SelectedSession)); }
            }

            public partial class SessionNode
            {
                readonly ModelImpl _ModelImpl;
                readonly AISessionHistoryStore.SessionListEntry _Summary;

                public string PromptStart { get; private set; }
                public string AgoText => TimeFormatter.GetAgoText(_Summary.Timestamp);
                public int StepCount => _Summary.StepCount;
                public string TotalTokens => Pluralizer.FormatNumber(_Summary.TokenCount, false);
                public int ErrorCount => _Summary.ErrorCount;
                public string FullPrompt => _Summary.Prompt;
                public int TotalTokensValue => _Summary.TokenCount;

                public bool MatchesFilter(string filter)
                {
                    // An empty or null filter matches every session.
                    if (string.IsNullOrEmpty(filter))
                        return true;
                    // Case-insensitive substring match on the full prompt; a null prompt matches
                    // only the empty filter handled above. Example: filter "fix" matches "Please
                    // FIX the build".
                    return (_Summary.Prompt ?? "").IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0;
                }

                public SessionNode(ModelImpl modelImpl, AISessionHistoryStore.SessionListEntry summary)
                {
                    this._ModelImpl = modelImpl;
                    this._Summary = summary;
                    // Takes the text GetFirstLine returns for the prompt, or an empty string when
                    // that is null. Text of 20 or more characters is cut to 20 plus "...", so even
                    // an exactly 20-character line gains the ellipsis.
                    this.PromptStart = Pluralizer.GetFirstLine(summary.Prompt, '\n', summary.Prompt) ?? "";
                    if (PromptStart.Length >= 20)
                        PromptStart = PromptStart.Substring(0, 20) + "...";
                }
            }

            public SessionNode[] FilteredSessionNodes
            {
                get => _FilteredSessionNodes;
                private set { _FilteredSessionNodes = value; OnPropertyChanged(nameof(FilteredSessionNodes)); }
            }

            public void SortBy(string header)
            {
                // Clicking the current sort column flips the direction; clicking another column
                // sorts it ascending. Example: StepCount, StepCount, ErrorCount gives ascending
                // steps, descending steps, then ascending errors.
                if (header == _SortKey)
                    _InvertSortOrder = !_InvertSortOrder;
                else
                {
                    _SortKey = header;
                    _InvertSortOrder = false;
                }
                ApplyFilter();
            }

            /// <summary>
            /// Rebuilds the visible list from all nodes: filter first, then sort. The node list
            /// stays null until loading finishes, and sorting is skipped while it is null.
            /// </summary>
            private void ApplyFilter()
            {
                var filtered = string.IsNullOrEmpty(_Filter) ? _AllSessionNodes : _AllSessionNodes.ArrayWhere(a => a.MatchesFilter(_Filter));

                // A sort key not listed below leaves the rows in their filtered order.
                if (filtered != null && !string.IsNullOrEmpty(_SortKey))
                    switch (_SortKey)
                    {
                        case nameof(SessionNode.PromptStart):
                            if (_InvertSortOrder)
                                filtered = filtered.OrderByDescending(a => a.PromptStart, System.StringComparer.OrdinalIgnoreCase).ToArray();
                            else
                                filtered = filtered.OrderBy(a => a.PromptStart, System.StringComparer.OrdinalIgnoreCase).ToArray();
                            break;
                        case nameof(SessionNode.StepCount):
                            if (_InvertSortOrder)
                                filtered = filtered.OrderByDescending(a => a.StepCount).ToArray();
                            else
                                filtered = filtered.OrderBy(a => a.StepCount).ToArray();
                            break;
                        case nameof(SessionNode.ErrorCount):
                            if (_InvertSortOrder)
                                filtered = filtered.OrderByDescending(a => a.ErrorCount).ToArray();
                            else
                                filtered = filtered.OrderBy(a => a.ErrorCount).ToArray();
                            break;
                        case nameof(SessionNode.TotalTokens):
                            // Sorts on TotalTokensValue, so the numeric count decides the order
                            // rather than the formatted TotalTokens text.
                            if (_InvertSortOrder)
                                filtered = filtered.OrderByDescending(a => a.TotalTokensValue).ToArray();
                            else
                                filtered = filtered.OrderBy(a => a.TotalTokensValue).ToArray();
                            break;
                    }

                FilteredSessionNodes = filtered;
            }

            public StatusReport LoadingStatus { get => _LoadingStatus; private set { _LoadingStatus = value; OnPropertyChanged(nameof(LoadingStatus)); } }

            public string Filter
            {
                get => _Filter;
                // Every change to the filter rebuilds the visible list at once.
                set { _Filter = value; OnPropertyChanged(nameof(Filter)); ApplyFilter(); }
            }

            public string CompleteOrThrow(DialogCloseArgs button)
            {
                // Any button other than OK yields null, as does OK with no selected row.
                if (button.Button != CommonBarButton.OK)
                    return null;
                return SelectedSession?.FullPrompt;
            }

            public event System.EventHandler<DialogCloseArgs> RequestClose;

            internal void RequestCommit()
            {
                // Asks the hosting dialog to close as if OK were pressed, so CompleteOrThrow
                // returns the selected prompt.
                RequestClose?.Invoke(this, new DialogCloseArgs(CommonBarButton.OK, null, 0));
            }

            public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 service, ModalContentWindow window, BottomButtonBar bar)
            {
                // Unlike in FeatureDialog, the window and button bar are not kept.
                return new PromptLookupDialog(service, this);
            }
        }
    }
}
