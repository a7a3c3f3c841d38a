/*
 * Drives an editor's find-and-replace overlay. Changing the text or an option starts a
 * DocumentFindTask over a snapshot of the whole buffer, and its completion replaces the highlight
 * manager with fresh match highlights and scroll-bar marks. Next and previous navigation ask the
 * SearchSession for a match relative to the caret. Replace-next edits one match at a time and
 * keeps an anchor at its first edit to tell when it has come back round. Replace-all either edits
 * this buffer in one batch or collects workspace matches into a ReplaceAllOperation. When the
 * scope is wider than the document, running out of matches hands over to a WorkspaceSearch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.ObjectSystem;
using DravidorDevTools.Documents;
using Dravidor.Core.Tools;
using System.ComponentModel;
using System.Text.RegularExpressions;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Editor;
using Dravidor.Core;
using Dravidor.IDE.Framework.Search;

public partial class DocumentSearchModel : ToolWindowModelBase, IOverlayContent, IClosableOverlay, IFlagsProvider, ISearchSource
{
    readonly DocumentSearchProvider provider;
    readonly DocumentSearchProvider.IDocumentSearchContext context;
    WorkspaceSearch workspaceSearch;
    SearchHighlightManager highlightManager;
    string searchText;
    string replaceText;
    bool isReplacing, isDisplayed;
    /// <summary>
    /// HandleNavigationCommand returns this callback's result for the keys it accepts, and false
    /// while it is unset.
    /// </summary>
    public Func<bool> isActionAllowed;
    SearchMode searchMode;
    /// <summary>
    /// Anchored at the start of the first match replaced in the current replace-next run;
    /// ReplaceCurrentMatch stops once it wraps back to this point. It is dropped when the search
    /// text changes, when the overlay is shown or hidden, or when the user edits the text.
    /// </summary>
    LineSegment3 replaceStartAnchor;
    StatusReportType replaceAllStatusIcon, longFindStatusIcon;
    /// <summary>
    /// Set when the scan in ReplaceCurrentMatch finds no match after the caret and restarts at the
    /// first one; cleared when a new anchor is created.
    /// </summary>
    bool wrappedOver;
    SearchSession session = new SearchSession();

    #region Helpers

    /// <summary>
    /// The option flags come from the provider's preferences, not from fields of this model.
    /// </summary>
    private FindQuery CreateQuery()
    {
        return new FindQuery(searchText, CaseSensitive, WordBoundary, UseRegex);
    }

    /// <summary>
    /// The session records the task as current before its completion is hooked. OnSearchCompleted
    /// ignores completions from any task that is no longer current, so only the latest search can
    /// publish highlights.
    /// </summary>
    void RunSearch(bool keepCommands, bool alwaysScrollToMatch = false)
    {
        var src = TextExtractor.GetText(context.Navigation.GetTextBuffer(), SourceRange.EntireDocument);

        var op = new DocumentFindTask(CreateQuery(), src, context.Workspace.Document.FullPath, keepCommands, alwaysScrollToMatch);
        session.SetSearch(op);
        op.Completed += OnSearchCompleted;

        provider.SetCurrentSearch(op);
    }

    private void RemoveHighlights()
    {
        using (ErrorReporter.TimeOperation(provider, ToggleSetting.Enabled, "Removing old highlights"))
            DisposeHelper.Dispose(ref highlightManager);
    }

    private void OnSearchCompleted(object? sender, EventArgs? e)
    {
        var op = session.CurrentResult;
        if (sender != op)
            return;

        bool keepOpen = op.keepOpen;

        // Old highlights go first, so a failed search or a missing edit session leaves none
        // behind.
        RemoveHighlights();

        if (op.Results != null)
        {
            var td = context.Navigation.GetEditSession();
            if (td == null)
                return;

            List<SearchHighlight> hls = new List<SearchHighlight>();
            // All highlights are attached within one update of the edit session; the new manager
            // then publishes them as scroll-bar marks.
            using (ErrorReporter.TimeOperation(provider, ToggleSetting.Enabled, $"Creating {op.Results?.Length} highlights"))

                using (td.BeginUpdate(true))
                    foreach (var range in op.Results.EnsureNotNull())
                    {
                        var hl = new SearchHighlight(this.context.Navigation, range, AdvancedTextHighlightKind.Emphasized);
                        hls.Add(hl);
                        td.Attach(hl);
                    }

            highlightManager = new SearchHighlightManager(this, td, hls);
            highlightManager.Register();
            // With showMessages the caret also moves to, or replaces, the next match before the
            // count is reported. Otherwise a count is shown only for non-empty text when keepOpen
            // is set.
            if (op.showMessages)
            {
                FindOrReplaceNext();
                provider.Editor.ShowMessage($"{op.Results?.Length} matches in {this.context.Workspace.Document.FullPath.FileName}", null);
            }
            else if (!string.IsNullOrEmpty(this.searchText) && keepOpen)
                provider.Editor.ShowMessage($"Found {op.Results.Length} results for '{this.searchText}'", null);
        }
        else
        {
            // Results is null here; the error is reported only when keepOpen is set.
            var ex = op.Error;
            if (ex != null && keepOpen)
                provider.Editor.ShowMessage($"Search failed: {ex.Message}", null);
        }
    }

    #endregion

    public string? SearchText
    {
        get => searchText;
        set => SetSearchText(value, true);
    }

    /// <summary>
    /// Empty text is stored as null, and the replace anchor is dropped because it belongs to the
    /// previous query. Only with runSearch does the mode return to None and a search start;
    /// InitializeFrom passes false and runs its own search.
    /// </summary>
    private void SetSearchText(string? text, bool runSearch)
    {
        DisposeHelper.Dispose(ref replaceStartAnchor);
        this.searchText = text.NullIfEmpty();
        Notify(nameof(SearchText));
        if (runSearch)
        {
            searchMode = SearchMode.None;
            RunSearch(true);
        }
    }

    /// <summary>
    /// Each option setter saves to the provider's preferences, marked unsaved, and reruns the
    /// search at once; WordBoundary and UseRegex follow the same pattern.
    /// </summary>
    public bool CaseSensitive
    {
        get => provider.preferences.Value.CaseSensitive;
        set
        {
            provider.preferences.MarkUnsaved().CaseSensitive = value;
            Notify(nameof(CaseSensitive));
            RunSearch(true);
        }
    }

    public bool WordBoundary
    {
        get => provider.preferences.Value.WordBoundary;
        set
        {
            provider.preferences.MarkUnsaved().WordBoundary = value;
            Notify(nameof(WordBoundary));
            RunSearch(true);
        }
    }

    public bool UseRegex
    {
        get => provider.preferences.Value.UseRegex;
        set
        {
            provider.preferences.MarkUnsaved().UseRegex = value;
            Notify(nameof(UseRegex));
            RunSearch(true);
        }
    }

    public string? ReplaceText
    {
        get => replaceText;
        set
        {
            replaceText = value;
            Notify(nameof(ReplaceText));
        }
    }

    public bool IsReplacing
    {
        get => isReplacing;
        set
        {
            isReplacing = value;
            Notify(nameof(IsReplacing));
        }
    }

    /// <summary>
    /// Unlike the option flags, this does not rerun the search. Navigation, replacing and
    /// replace-all read the scope later to decide whether to move into other documents.
    /// </summary>
    public TextSearchScope SearchScope
    {
        get => provider.preferences.Value.Scope;
        set
        {
            provider.preferences.MarkUnsaved().Scope = value;
            Notify(nameof(SearchScope));
        }
    }

    /// <summary>" (Ctrl+F)": the key bound to the overlay's command that the kind tags, for its tooltip; empty when none is bound.</summary>
    string ShortcutSuffix(SearchTooltipKind kind)
    {
        var text = ((ISystematicNode)SystematicNode)?.GetScope()?.GetKeyFor(kind).ToNullableString();
        return text == null ? "" : " (" + text + ")";
    }

    public string CaseSensitiveTooltip => "Case-sensitive search" + ShortcutSuffix(SearchTooltipKind.CaseSensitive2);

    public string WordBoundaryTooltip => "Match word boundary only" + ShortcutSuffix(SearchTooltipKind.WordBoundary2);

    public string UseRegexTooltip => "Use regular expressions" + ShortcutSuffix(SearchTooltipKind.UseRegex2);

    public string FindAllTooltip => "Find All" + ShortcutSuffix(SearchTooltipKind.FindAll);

    /// <summary>
    /// Uses the FindAll tag because a single command runs FindOrReplaceAll, which replaces or finds
    /// depending on IsReplacing.
    /// </summary>
    public string ReplaceAllTooltip => "Replace All" + ShortcutSuffix(SearchTooltipKind.FindAll);

    public string ReplaceTooltip => "Replace Next";

    public string ToggleSearchReplaceTooltip => "Toggle search/replace" + ShortcutSuffix(SearchTooltipKind.ToggleSearchReplace2);

    public StatusReportType ReplaceAllStatusIcon
    {
        get => replaceAllStatusIcon;
        private set
        {
            replaceAllStatusIcon = value;
            Notify(nameof(ReplaceAllStatusIcon));
        }
    }

    public StatusReportType LongFindStatusIcon
    {
        get => longFindStatusIcon;
        set
        {
            longFindStatusIcon = value;
            Notify(nameof(LongFindStatusIcon));
        }
    }

    /// <summary>
    /// Stored as an int in the preferences, so a fractional width is truncated; for example, 350.7
    /// becomes 350.
    /// </summary>
    public double Width
    {
        get => provider.preferences.Value.OverlayWidth;
        private set
        {
            provider.preferences.MarkUnsaved().OverlayWidth = (int)value;
            Notify(nameof(Width));
        }
    }

    public void SetOverlayWidth(double width)
    {
        // Clamped to at least 300, so a request of 250 stores 300.
        Width = Math.Max(width, 300d);
    }

    public void FindNext(bool? backward = null)
    {
        // When the overlay is hidden, the call only opens it and moves nothing.
        if (!isDisplayed)
        {
            InitializeFrom(null);
            return;
        }

        // A null direction counts as forward.
        var result = session.FindMatch(backward.GetValueOrDefault(), context.Navigation.GetView().GetCaret(), context.Navigation.GetView().GetSelection());
        if (!result.Found)
        {
            // With no usable match in this document, a wider scope hands over to the workspace
            // search; otherwise nothing moves.
            if (SearchScope != TextSearchScope.Document)
                ContinueInOtherDocuments();
            return;
        }

        if (result.Wrapped)
        {
            var op = session.CurrentResult;
            // The wrap notice is shown only when the current task has keepOpen set.
            if (op?.keepOpen == true)
            {
                var str = backward.GetValueOrDefault() ? "Wrapping over the beginning of document!" : "Wrapping over the end of document!";
                provider.Editor.ShowMessage(str, null);
            }
        }

        // Looped means navigation has returned to the first match it picked since the last reset.
        // With a wider scope, that hands over to the next document instead of revisiting the
        // match.
        if (result.Looped && SearchScope != TextSearchScope.Document)
        {
            ContinueInOtherDocuments();
            return;
        }

        context.Navigation.GetView().SetSelection(result.Match);
        context.Navigation.GetView().MoveCaretTo(result.Match.InclusiveStart, CaretScrollMode.MoveToTop);
        // Marked up to date after moving the selection and caret, so a selection-change
        // notification raised synchronously by those moves does not leave the session outdated.
        session.SetUpToDate(true);
    }

    private void ContinueInOtherDocuments()
    {
        // An existing workspace search is reused while it is single-stepping; otherwise a new one
        // is created and started. Each call then asks for the next document after this one, and
        // OnStepCompleted clears the progress icon.
        var wf = workspaceSearch;
        if (workspaceSearch?.IsSingleStepping != true)
        {
            workspaceSearch = wf = CreateWorkspaceSearch();
            wf.Start3(true);
        }

        LongFindStatusIcon = StatusReportType.InfoProgress;
        wf.StepNext(context.Workspace.Document.FullPath, OnStepCompleted);
    }

    readonly object presentableControl;
    public object PresentableControl => presentableControl;
    public event ChangeEventHandler<IClosableOverlay>? RequestingClose;

    public void RaiseRequestingClose()
    {
        RequestingClose?.Invoke(this, EventArgs.Empty);
    }

    public void OnIsDisplayedChanged(bool isDisplayed)
    {
        this.isDisplayed = isDisplayed;
        DisposeHelper.Dispose(ref replaceStartAnchor);

        // On showing, the search reruns only for non-empty text in None mode; an inherited search
        // was already started by InitializeFrom.
        if (isDisplayed)
        {
            context.EscapeBroker.RegisterDismissableAttachment(this);

            if (!string.IsNullOrEmpty(this.SearchText) && searchMode == SearchMode.None)
                RunSearch(keepCommands: false);
        }
        else
        {
            // Hiding cancels any workspace search and removes every highlight and scroll mark.
            workspaceSearch?.Cancel();
            workspaceSearch = null;
            LongFindStatusIcon = StatusReportType.Success;
            context.EscapeBroker.RemoveDismissableAttachment(this);
            RemoveHighlights();
        }
    }

    DisplayFlags IFlagsProvider.GetFlags(bool flag)
    {
        // Any flag query asks the overlay to close; the argument is ignored.
        RaiseRequestingClose();
        return DisplayFlags.None;
    }

    internal void InitializeFrom(bool? isReplacing, ISearchSource? param = null)
    {
        // With another model as the source, this one adopts its mode, texts and workspace search,
        // and it starts its own search before showing. The isReplacing argument is then ignored.
        searchMode = SearchMode.None;
        if (param is DocumentSearchModel ds)
        {
            searchMode = SearchMode.Inherited;
            IsReplacing = ds.IsReplacing;
            SetSearchText(ds.SearchText, false);
            RunSearch(keepCommands: false, alwaysScrollToMatch: true);
            ReplaceText = ds.ReplaceText;
            // Both models now hold the same WorkspaceSearch object, which ContinueInOtherDocuments
            // reuses while it is single-stepping.
            workspaceSearch = ds.workspaceSearch;
        }
        else if (isReplacing is bool repMode)
            IsReplacing = repMode;
        context.Theme.ShowContentAsOverlay(default(OverlayPlacement), this);

        // Without an inherited search, a valid selection on one line becomes the search text,
        // which runs the search through the setter. A failure while reading that text is swallowed
        // and leaves the previous text in place.
        if (searchMode == SearchMode.None)
        {
            var sel = context.Navigation.GetView().GetSelection();
            if (sel.IsValid && sel.IsSameLine)
            {
                try
                {
                    this.SearchText = TextExtractor.GetText(context.Navigation.GetTextBuffer(), sel);
                }
                catch
                {
                }
            }
        }
    }

    public void FindOrReplaceAll()
    {
        // Needs a current task whose Results is non-null; otherwise the command does nothing.
        var op = session.CurrentResult;
        if (op?.Results == null)
            return;

        WorkspaceSearch? wo;
        if (SearchScope != TextSearchScope.Document)
        {
            // A wider scope always searches the workspace afresh. When replacing, completion is
            // routed to OnReplaceAllSearchCompleted and the progress icon is shown; when finding,
            // the results view is shown at once.
            wo = CreateWorkspaceSearch();
            if (IsReplacing)
            {
                this.workspaceSearch = wo;
                ReplaceAllStatusIcon = StatusReportType.InfoProgress;
                wo.SearchCompleted += OnReplaceAllSearchCompleted;
            }
            else
                context.ShowSearchResult(wo);
            wo.Start3(false);
            return;
        }
        else if (!IsReplacing)
        {
            context.ShowSearchResult(op);
            return;
        }

        // IsApplied is set before the batch is applied, so the highlight manager's change handler
        // returns without rerunning the search over the edited text. The SearchEditContext origin
        // also keeps the anchor and the search mode.
        var pre = op.Query.CreateReplacements(op.Results, context.Navigation.GetTextBuffer(), ReplaceText); op.IsApplied = true;
        context.Navigation.GetTextBuffer().ApplyEditBatch(new SearchEditContext(), pre);

        provider.Editor.ShowMessage($"Replaced {pre.Length} occurrences of '{this.searchText}'", null);
        RaiseRequestingClose();
    }

    private WorkspaceSearch CreateWorkspaceSearch()
    {
        return provider.StartSearch(context.Workspace.Document.FullPath, SearchScope, CreateQuery());
    }

    private void OnReplaceAllSearchCompleted(object? sender, EventArgs e)
    {
        try
        {
            var wo = workspaceSearch;
            // Completions from any workspace search other than the stored one are ignored.
            if (sender == wo)
            {
                ReplaceAllStatusIcon = StatusReportType.Success;
                if (wo.Matches.IsNullOrEmpty())
                {
                    provider.Editor.ShowMessage($"Could not find any occurrences of '{searchText}'", null);
                }
                else
                {
                    // All matched files join one operation, so their replacements form a single
                    // undoable unit.
                    var operation = new ReplaceAllOperation(this.SearchText, this.ReplaceText);

                    foreach (var res in wo.Matches)
                    {
                        operation.AddFile(this, res, wo.query);
                    }

                    operation.ApplyAll();

                    provider.Editor.ShowMessage(operation.Summary, null);
                }

                // Cleared only after a handled completion; when an exception is reported, the
                // field keeps its value.
                workspaceSearch = null;
            }
        }
        catch (Exception ex)
        {
            ErrorReporter.ShowError(provider, ex);
            ReplaceAllStatusIcon = StatusReportType.Error;
        }
    }

    public void ReplaceCurrentMatch()
    {
        var op = session.CurrentResult;
        var rngs = op?.Results;
        if (rngs.IsNullOrEmpty())
        {
            if (SearchScope != TextSearchScope.Document)
                ContinueInOtherDocuments();
            return;
        }

        #region Scan for the first range after the caret or start from the top
        // The scan starts at the caret, or at the end of the selection when that lies further on.
        // After a replace, the new text is selected with the caret at its start. Replacing foo at
        // 10 with bar selects 10 to 13, so the next scan starts at 13, past the text just written.
        var cr = context.Navigation.GetView().GetCaret();

        if (context.Navigation.GetView().GetSelection().IsValid && context.Navigation.GetView().GetSelection().ExclusiveEnd > cr)
            cr = context.Navigation.GetView().GetSelection().ExclusiveEnd;

        int cl = 0;

        // Skips matches ending at or before the start point; for example, a match ending at 13 is
        // passed over when the start point is 13.
        while (
            cl < rngs.Length
            && rngs[cl].ExclusiveEnd <= cr)
            cl++;

        // When no match lies ahead, the scan restarts at the first match and records that the run
        // has wrapped.
        if (cl == rngs.Length)
        {
            cl = 0;
            wrappedOver = true;
        }
        #endregion

        // Once the run has wrapped, reaching a match at or past the anchor means every match from
        // the first replacement onward has been handled. An error while reading the anchor is
        // swallowed and the replacement goes ahead.
        if (wrappedOver && replaceStartAnchor != null)
            try
            {
                var r9 = replaceStartAnchor.GetPosition();
                if (r9.Valid && rngs[cl].InclusiveStart >= r9)
                {
                    FinishReplacing();
                    return;
                }
            }
            catch { }

        var src = TextExtractor.GetText(context.Navigation.GetTextBuffer(), rngs[cl]);
        // The query turns the matched text into its replacement; a null result aborts with an
        // exception before any edit is made.
        var op3 = op.Query.ReplaceText(src, ReplaceText);
        if (op3 == null)
            throw new Exception("Failed to compute the new text");

        var replace = op3;

        // Tagged with SearchEditContext so the highlight manager keeps the anchor and search mode.
        // Because IsApplied is not set here, the handler still reruns the search and refreshes the
        // ranges.
        var ed = context.Navigation.GetTextBuffer().ApplyEditBatch(new SearchEditContext(), new[] { new TextEdit(rngs[cl], replace, default(ReplaceMode)) });
        context.Navigation.GetView().SetSelection(new SourceRange(rngs[cl].InclusiveStart, ed));
        context.Navigation.GetView().SetCaret(rngs[cl].InclusiveStart);

        if (replaceStartAnchor?.GetPosition().Valid != true)//Preserve index if we are wrapping over
        {
            replaceStartAnchor = context.Navigation.CreateAnchor(rngs[cl].InclusiveStart);
            wrappedOver = false;
        }
    }

    private void FinishReplacing()
    {
        if (SearchScope != TextSearchScope.Document)
        {
            ContinueInOtherDocuments();
            return;
        }

        provider.Editor.ShowMessage("Finished replacing all occurrences in the current file", null);
    }

    public void FindOrReplaceNext()
    {
        if (IsReplacing)
            ReplaceCurrentMatch();
        else
            FindNext();
    }

    public bool HandleNavigationCommand(SearchNavigationKey cmd)
    {
        // Escape always reaches the callback. Enter reaches it only once after an inherited
        // search, which switches the mode to Continued; a later Enter, and every other key,
        // returns false.
        if (cmd != SearchNavigationKey.Escape)
        {
            if (searchMode == SearchMode.Inherited && cmd == SearchNavigationKey.Enter)
                searchMode = SearchMode.Continued;
            else return false;
        }
        return isActionAllowed?.Invoke() ?? false;
    }

    private void OnStepCompleted(object? sender, WorkspaceSearch.StepEventArgs e)
    {
        LongFindStatusIcon = StatusReportType.Success;
        bool skipOpening = false;
        // On the last step while replacing, no document is opened.
        if (e.IsLast && IsReplacing)
            skipOpening = true;

        // The resolved document is handed this model; a failure is reported, and the step still
        // finishes.
        if (e.DocumentPath.IsValid && !skipOpening)
            try
            {
                var doc = provider.ResolveDocument(e.DocumentPath, true) as IUndoableDocument ?? throw new Exception("Failed to open " + e.DocumentPath);
                doc.ApplyEdit(this);
            }
            catch (Exception ex)
            {
                ErrorReporter.ShowError(provider, ex);
            }

        if (e.IsLast)
        {
            // An invalid path on the last step means no document had a match.
            if (!e.DocumentPath.IsValid)
                provider.Editor.ShowMessage("Cound not find any matches in any documents.", null);
            else
                if (IsReplacing)
                provider.Editor.ShowMessage("Finished replacing all matches in all documents.", null);
            else
                provider.Editor.ShowMessage("Finished reviewing all matches in all documents. Looping back.", null);
        }
    }

    /// <summary>
    /// Marks edits made by the search, so SearchHighlightManager can tell them apart from user
    /// typing.
    /// </summary>
    private class SearchEditContext : ChangeSource
    {
    }

    /// <summary>
    /// None means the text was typed here or reset by an edit. Inherited means InitializeFrom
    /// copied it from another overlay, which suppresses the rerun on show and the selection pickup.
    /// Continued is set by the first Enter after inheriting.
    /// </summary>
    private enum SearchMode
    {
        None = 0,
        Inherited = 1,
        Continued = 2,
    }
}
