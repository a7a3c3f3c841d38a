/*
 * Shows a set of suggested edits inside an open editor, applies them to the text, and lets the
 * user accept or reject each one until none are pending. Starting a session takes a snapshot of
 * the text before the edits. It tags removed, inserted and changed lines and text runs in that
 * snapshot and in the edited text. It then attaches a review action to each change and records a
 * decision when that change is resolved. Navigation, selection handling and rejection all work
 * from the list of still-pending changes that the session returns. Positions are translated
 * through the session's coordinate mapper when one exists. Rejected changes are reverted with new
 * edits, and the session ends once the pending count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dravidor.Core.Settings;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Languages.EditorExtensions;
using Dravidor.ObjectSystem;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Parsing.SemanticOutline;

/// <summary>
/// Change review model that shows suggested edits in the editor and lets the user accept or reject them.
/// </summary>
public class ChangeReviewModel : ReviewModelBase, IChangeReviewModel
{
    /// <summary>
    /// Named highlight kinds, diff statuses and overlay types that the tags below switch between;
    /// code elsewhere in this class compares against these names rather than raw enum values.
    /// </summary>
    private const AdvancedTextHighlightKind NoHighlight = AdvancedTextHighlightKind.None;
    private const AdvancedTextHighlightKind InsertedLineHighlight = (AdvancedTextHighlightKind)2;
    private const AdvancedTextHighlightKind InsertedTextHighlight = (AdvancedTextHighlightKind)3;
    private const AdvancedTextHighlightKind RemovedLineHighlight = (AdvancedTextHighlightKind)4;
    private const AdvancedTextHighlightKind DeletedTextHighlight = (AdvancedTextHighlightKind)5;
    private const AdvancedTextHighlightKind ReplacedTextHighlight = (AdvancedTextHighlightKind)7;

    private const DiffLineStatus UnchangedStatus = DiffLineStatus.Unchanged;
    private const DiffLineStatus AddedStatus = DiffLineStatus.Added;
    private const DiffLineStatus RemovedStatus = DiffLineStatus.Deleted;
    private const DiffLineStatus IndentWidenedStatus = (DiffLineStatus)3;
    private const DiffLineStatus IndentNarrowedStatus = (DiffLineStatus)4;
    private const DiffLineStatus ModifiedStatus = DiffLineStatus.Modified;

    private const DiffLineOverlayType NoOverlay = DiffLineOverlayType.None;
    private const DiffLineOverlayType InsertedOverlay = DiffLineOverlayType.Added;
    private const DiffLineOverlayType RemovedOverlay = DiffLineOverlayType.Deleted;
    private const DiffLineOverlayType TextInsertedOverlay = DiffLineOverlayType.TextInserted;
    private const DiffLineOverlayType TextDeletedOverlay = DiffLineOverlayType.TextDeleted;
    private const DiffLineOverlayType TextReplacedOverlay = DiffLineOverlayType.Edited;
    private const DiffLineOverlayType MixedOverlay = DiffLineOverlayType.Mixed;

    private const YesNoAsk ConfirmYes = YesNoAsk.Yes;

    /// <summary>
    /// Null when built through Create, so every use of the document is guarded except ReviewEnabled
    /// and the session's Deactivate and Export.
    /// </summary>
    private readonly SourceDocument _Document;
    private readonly EditorDocument2 _Editor;
    public readonly PreferenceStore<ChangeReviewPreferences> preferences;
    private ReviewSession _Session;
    /// <summary>
    /// Cached count of pending changes; null means it must be recounted from the session on the
    /// next read.
    /// </summary>
    private int? _PendingCount;
    private IEditorOwner _Tracker;
    private readonly CommandTargetImpl _CommandTarget;

    /// <summary>
    /// Builds a model with no source document and no preference store, so ShowSplitView reads
    /// false, its setter does nothing and DocumentPath is null.
    /// </summary>
    public static ChangeReviewModel Create(EditorDocument2 editor)
    {
        return new ChangeReviewModel(null, editor, null);
    }

    internal ChangeReviewModel(SourceDocument document, EditorDocument2 editor, PreferenceStore<ChangeReviewPreferences> preferences)
    {
        _Document = document;
        _Editor = editor;
        this.preferences = preferences;
        _CommandTarget = new CommandTargetImpl(this);
    }

    public ChangeSet Diff => _Session?.Diff;

    /// <summary>
    /// Passing the ChangeSet already under review returns the current session unchanged. Any other
    /// value disposes the current session and clears the cached count. A null value ends the
    /// review, which is how ReviewSession.Finish closes itself. StateChanged fires on every path
    /// except the two early returns.
    /// </summary>
    public Changeset BeginSession(ChangeSet changes, RootedSemanticOutlineNode[] outlineNodes)
    {
        if (_Session?.Diff == changes)
            return _Session;

        DisposeHelper.Dispose(ref _Session);
        _PendingCount = null;

        if (changes != null)
        {
            var editSession = _Editor.CreateEditSession();
            // When the editor cannot supply an edit session, this returns null after the previous
            // session has already been disposed, and StateChanged is not raised.
            if (editSession == null)
                return null;

            _Session = CreateSession(changes, editSession, outlineNodes);
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
        return _Session;
    }

    /// <summary>
    /// File name of the current content document
    /// </summary>
    public string DocumentPath
    {
        get => _Document?.FilePath.FileName;
    }

    /// <summary>
    /// Whether the side-by-side view is shown in the editor.
    /// </summary>
    public bool ShowSplitView
    {
        // Reads false both when there is no preference store and when the stored value is off.
        get => preferences?.Value.ShowSplitView == true;
        set
        {
            if (preferences == null || value == preferences.Value.ShowSplitView)
                return;

            // MarkUnsaved flags the preferences as dirty; Finish later writes them through
            // TrySaveIfDirty.
            preferences.MarkUnsaved().ShowSplitView = value;
            // A redraw is needed because ReviewSelectionPolicy and DetailProvider read this flag
            // while the view is painted.
            _Session?.editSession?.Invalidate(ViewUpdateFlags.Redraw);
            SplitViewChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool ReviewEnabled
    {
        get => _Document.Context3.IsReviewEnabled;
        set => _Document.Context3.IsReviewEnabled = value;
    }

    public event EventHandler SplitViewChanged;

    /// <summary>
    /// Works in two passes around the actual edit. The first pass runs before the edits are applied
    /// and ties removed lines and inserted-block anchors to line segments of a snapshot of the old
    /// text. The edits are then applied. The second pass tags lines of the new text, builds the
    /// old-to-new line mapping and creates a review action for each change. Everything happens
    /// inside one BeginUpdate so the view updates once at the end.
    /// </summary>
    private ReviewSession CreateSession(ChangeSet changes, EditSession editSession, RootedSemanticOutlineNode[] outlineNodes)
    {
        ChangeSet.LineDiffInfo indentationDiff = default;

        using (editSession.BeginUpdate(true))
        {
            // The snapshot keeps the pre-edit text, so highlights of deleted or replaced text can
            // still point at old positions after ApplyEdits.
            var snapshot = editSession.CreateSnapshot();
            var outlineHandle = _Document?.Context3.ShowChanges(changes, outlineNodes);
            if (outlineHandle != null)
                editSession.Attach(outlineHandle);

            foreach (var change in changes.Changes)
            {
                change.BeginReview();
                if (change is ChangeSet.RangeChange rangeChange)
                {
                    var range = rangeChange.Range;
                    if (range.OldLength != 0)
                    {
                        var removedTag = new LineHighlightTag(this, RemovedLineHighlight, RemovedStatus, RemovedOverlay);
                        var removedLinesTag = new ReplacedLineTag(this, range);
                        for (int line = 0; line < range.OldLength; line++)
                        {
                            removedLinesTag.Lines[line] = snapshot.CreateLineSegment(range.OldStart + line, AdornmentKind.FullLine);
                            editSession.SetLineTag(removedLinesTag.Lines[line], removedTag);
                        }
                        rangeChange.SetHighlight(removedLinesTag);
                    }
                }
                else if (change is ChangeSet.InsertedBlockChange blockChange)
                {
                    // The anchor is taken on the old line before editing, for the same reason as
                    // the removed-line segments above.
                    blockChange.SetAnchor(snapshot.CreateLineSegment(blockChange.OldLine, AdornmentKind.FullLine));
                }
            }

            var undoState = _Document?.GetUndoStateReference();
            // The handler is passed as the change source of the transaction, so an undo of these
            // edits reaches its ConfirmUndo and can end the review.
            var undoHandler = new UndoPromptHandler(this, editSession);
            using (_Editor.GetModel().BeginTransaction(undoHandler, null, false))
                _Editor.GetModel().ApplyEdits(undoHandler, changes.GetEdits());

            changes.MarkApplied();

            // These carry the replaced-line tag and its line from the most recent range change
            // into later inserted-block changes, so an in-line change on that same line reuses the
            // tag instead of creating a second one.
            ReplacedLineTag replacedTag = null;
            int replacedLine = -1;
            var lineMap = default(LineMapping.Tracker);
            // The mapping callback yields (old, new), while MapLine takes the new line first, so
            // the arguments are swapped here.
            LineMapping.Callback mapLine = (oldLine, newLine) => editSession.MapLine(newLine, oldLine);

            foreach (var change in changes.Changes)
            {
                if (change is ChangeSet.RangeChange rangeChange)
                {
                    LineHighlightTag insertedTag = null;
                    lineMap.FromRange(rangeChange.Range).Emit(mapLine);
                    var range = rangeChange.Range;
                    replacedTag = rangeChange.GetHighlight() as ReplacedLineTag;
                    replacedLine = range.NewStart;
                    if (replacedTag != null)
                        editSession.SetLineTag(range.NewStart, replacedTag);
                    else
                        replacedLine = -1;

                    // The first new line of a range that also removed lines reuses the replaced
                    // tag, now marked as inserted; all other new lines share one inserted tag
                    // created on first use. For example, OldLength 2 and NewLength 3 put the
                    // replaced tag on NewStart and the inserted tag on NewStart+1 and NewStart+2.
                    // With OldLength 0, all three lines get the inserted tag.
                    for (int line = 0; line < range.NewLength; line++)
                    {
                        if (line == 0 && replacedTag != null)
                            replacedTag.MarkInserted();
                        else
                        {
                            if (insertedTag == null)
                                insertedTag = new LineHighlightTag(this, InsertedLineHighlight, AddedStatus, InsertedOverlay);
                            editSession.SetLineTag(range.NewStart + line, insertedTag);
                        }
                    }

                    rangeChange.SetReviewAction(new LineChangeItem(editSession, insertedTag, replacedTag, rangeChange));
                }
                else if (change is ChangeSet.InsertedBlockChange blockChange && blockChange.GetDeletionHost() != null)
                {
                    lineMap.FromLines(blockChange.OldLine, blockChange.NewLine).Emit(mapLine);
                    editSession.MapLine(blockChange.NewLine, blockChange.OldLine);

                    LineHighlightTag lineTag;
                    if (replacedLine == blockChange.NewLine)
                        lineTag = replacedTag;
                    else
                    {
                        lineTag = new LineHighlightTag(this, NoHighlight, UnchangedStatus, NoOverlay);
                        editSession.SetLineTag(blockChange.NewLine, lineTag);
                    }

                    int insertedCount = 0;
                    int removedCount = 0;

                    foreach (var span in blockChange.Spans)
                    {
                        // A span that only changes indentation records the old and new indent on
                        // the line tag. It adds nothing to the counts and gets no review action.
                        if (span.TryGetIndentationDiff(ref indentationDiff))
                        {
                            lineTag.SetDiff(indentationDiff);
                            continue;
                        }

                        var range = span.Range;
                        insertedCount += range.NewLength;
                        removedCount += range.OldLength;

                        // Pure deletion: the removed text no longer exists in the editor, so it is
                        // shown as a deletion marker at the span's start in the new line, and
                        // highlighted in the snapshot at its old columns.
                        if (range.OldLength != 0 && range.NewLength == 0)
                        {
                            var marker = blockChange.GetDeletionHost().CreateDeletionMarker(range.OldStart, range.OldLength, lineTag.GetDetail());
                            if (marker != null)
                            {
                                span.SetReviewAction(new DeletedLinesItem(editSession, marker, span));
                                editSession.AddMarker(_Editor, new SourceCoordinates(blockChange.NewLine, range.NewStart), marker);
                            }
                            lineTag.UpdateOverlay(DeletedTextHighlight);
                            editSession.Attach(new TextHighlight(snapshot, SourceRange.MakeSingleLine(blockChange.OldLine, range.OldStart, range.GetOldEnd()), DeletedTextHighlight));
                        }

                        if (range.NewLength != 0)
                        {
                            // Inserted or replaced text is highlighted in the editor at its new
                            // range. For a replacement, the old text is also highlighted in the
                            // snapshot, and both highlights are cleared together when the span is
                            // resolved.
                            var newHighlight = new TextHighlight(_Editor, span.GetNewRange(), range.OldLength == 0 ? InsertedTextHighlight : ReplacedTextHighlight);
                            TextHighlight oldHighlight = null;
                            lineTag.UpdateOverlay(newHighlight.Kind);
                            editSession.Attach(newHighlight);
                            if (range.OldLength > 0)
                                editSession.Attach(oldHighlight = new TextHighlight(snapshot, SourceRange.MakeSingleLine(blockChange.OldLine, range.OldStart, range.GetOldEnd()), ReplacedTextHighlight));
                            span.SetReviewAction(new RangeChangeItem(editSession, newHighlight, oldHighlight, span));
                        }
                    }

                    // Passes the collected counts and the spans' review actions to the line tag,
                    // so it can choose its status and clear itself once every action is resolved.
                    lineTag.SetChangeCounts(insertedCount, removedCount, blockChange.Spans.Select(span => span.GetReviewAction()).WhereNotNull());
                }
            }

            int originalLineCount = changes.Original.GetLineCount();
            // Maps the lines that follow the last change, from the end of the original text to the
            // end of the modified text.
            lineMap.FromEnd(originalLineCount, changes.Modified.GetLineCount()).Emit(mapLine);

            editSession.SetSelectionPolicy(new ReviewSelectionPolicy(this, _Editor.GetSelectionModel()));

            var mapper = _Document?.GetTimeSource();
            if (_Document != null)
                _Document.Context3.SetReviewModel(this);

            var systematicNode = ((IFocusAware)_Editor).SystematicNode;
            // The command target is registered only when the editor exposes a systematic node; the
            // registration is disposed together with the session.
            var commandRegistration = systematicNode == null ? null : ErrorReporter.RegisterCommandTarget(systematicNode, _CommandTarget, CommandFlags.None);

            return new ReviewSession(this, changes, editSession, snapshot, mapper, commandRegistration, undoState);
        }
    }

    /// <summary>
    /// Navigate to the next/previous change.
    /// </summary>
    public void NavigateTo(bool previous, SourceCoordinates? position = null)
    {
        var caret = position ?? _Editor.GetView().GetCaretPosition();
        if (!caret.Valid)
            caret = new SourceCoordinates(0, 0);

        var session = _Session;
        if (session == null)
            return;

        _Session?.mapper?.Translate(ref caret, false, CoordinateMapper2.CoordinateMode.Nearest);

        var changes = session.GetBlocks().ToArray();
        int index = -1;
        if (changes.Length == 0)
            return;

        for (int i = 0; i < changes.Length; i++)
        {
            if (previous)
            {
                if (!(changes[i].GetNewRange().ExclusiveEnd >= caret))
                    continue;
                index = i - 1;
                break;
            }

            if (changes[i].GetNewRange().InclusiveStart > caret)
            {
                index = i;
                break;
            }
        }

        // The result is assigned but not read afterwards; moving the caret is the effect that
        // matters.
        index = NavigateToIndex(changes, index, previous);
    }

    /// <summary>
    /// Moves to the change at index, or to the next usable change in the given direction when a
    /// start position is invalid or cannot be mapped. The position is clamped to the array bounds
    /// rather than wrapped, and the loop runs at most once per change. A change that has a review
    /// marker is shown through GoToMarker; otherwise the caret is placed at the mapped start.
    /// </summary>
    private int NavigateToIndex(EditChange[] changes, int index, bool reverse)
    {
        if (index < 0 || index >= changes.Length)
            index = reverse ? changes.Length - 1 : 0;

        int current = index;

        for (int i = 0; i < changes.Length; i++)
        {
            if (current < 0)
                current = 0;

            if (current >= changes.Length)
                current = changes.Length - 1;

            var start = changes[current].GetNewRange().InclusiveStart;
            if (start.Valid)
            {
                var mapper = _Session?.mapper;
                if (mapper != null)
                    start = ((ICoordinateTranslator)mapper).Map(start, CoordinateMapper2.CoordinateMode.Exact, true, false);

                if (start.Valid)
                {
                    var marker = changes[current].GetReviewAction()?.GetMarker() ?? default(ReviewMarker);
                    if (marker.IsValid())
                    {
                        _Editor.GoToMarker(marker);
                        break;
                    }

                    _Editor.GetView().SetCaretPosition(start);
                    break;
                }
            }

            current += reverse ? -1 : 1;
        }

        return index;
    }

    /// <summary>
    /// Returns a Range anchor when the marker resolves in the editor, translated through the
    /// mapper. Otherwise it falls back to the marker's position in the old-text snapshot as a Caret
    /// anchor. The anchor kind decides whether changes are compared by their new or old ranges.
    /// </summary>
    private ReviewAnchor GetAnchor(ReviewMarker marker)
    {
        if (_Session == null)
            return default;

        var anchor = new ReviewAnchor(_Editor.GetMarkerPosition(marker), AnchorKind.Range);
        if (anchor.IsValid)
            _Session?.mapper?.Translate(ref anchor.Position, false, CoordinateMapper2.CoordinateMode.Nearest);
        else
        {
            var position = _Session?.lineBuffer?.GetMarkerPosition(marker);
            anchor = new ReviewAnchor(position ?? SourceCoordinates.Invalid, AnchorKind.Caret);
        }

        return anchor;
    }

    /// <summary>
    /// Accept or reject the change at cursor/all selected changes
    /// </summary>
    public void CompleteSelected(bool reject)
    {
        var changes = _Session.GetBlocks().ToArray();
        List<int> indexes;
        var selection = _Editor.GetSelection();
        if (selection.IsRange())
            indexes = GetChangesInRange(GetAnchor(selection.Anchor), GetAnchor(selection.Active), changes);
        else
            indexes = GetChangeAtAnchor(GetAnchor(_Editor.GetCaretMarker()), changes);

        CompleteChanges(reject, changes, indexes);
    }

    /// <summary>
    /// Number of changes that are still pending review
    /// </summary>
    public int PendingCount
    {
        get
        {
            // The count is computed lazily from the pending blocks and then decremented by
            // CompleteChanges, so it is only recounted after BeginSession clears it.
            if (!_PendingCount.HasValue)
                _PendingCount = _Session?.GetBlocks().Count() ?? 0;
            return _PendingCount.Value;
        }
        private set => _PendingCount = value;
    }

    public event EventHandler ChangesChanged;

    /// <summary>
    /// For each selected change, the pending count is decreased if the change was still pending,
    /// its review action clears the highlights, and the decision is stored. Rejection additionally
    /// reverts the text. The selection is then cleared, the caret moves past the handled changes
    /// and ChangesChanged fires. When nothing is left pending, the whole review ends.
    /// </summary>
    private void CompleteChanges(bool reject, EditChange[] changes, List<int> indexes)
    {
        if (indexes.Count == 0)
            return;

        foreach (var index in indexes)
        {
            if (changes[index].GetDecision() == ChangeDecision.Pending)
                PendingCount--;

            changes[index].GetReviewAction()?.Apply();
            changes[index].SetDecision(reject ? ChangeDecision.Rejected : ChangeDecision.Accepted);
        }

        if (reject)
        {
            // Reversed in place, so the revert edits run from the last selected change to the
            // first.
            indexes.Reverse();
            IEnumerable<TextEdit> edits = indexes.Select(index => changes[index].GetRevertEdit());
            if (_Session.mapper != null)
            {
                // Revert ranges are translated exactly through the mapper; any edit whose range
                // can no longer be mapped is dropped rather than applied.
                edits = edits
                    .Select(edit => new TextEdit(CoordinateTranslation.TranslateRange(_Session.mapper, edit.Range, CoordinateMapper2.CoordinateMode.Exact, false, false), edit.NewText, ReplaceMode.Replace))
                    .Where(edit => edit.Range.IsValid);
            }

            _Editor.GetModel().ApplyEdits(null, edits.ToArray());
        }

        _Editor.GetView().SetSelection(SourceRange.Invalid);
        // After a reject the list is reversed, so Last() is the lowest selected index; after an
        // accept it is the highest. Index plus one refers to the changes array captured before the
        // decisions were made.
        NavigateToIndex(changes, indexes.Last() + 1, false);
        ChangesChanged?.Invoke(this, EventArgs.Empty);

        if (PendingCount <= 0)
            Finish(ChangeSetConstants.AllChanges);
    }

    /// <summary>
    /// Translates both ends of the given range with the session mapper and completes every change
    /// that overlaps it, using new-text ranges.
    /// </summary>
    void ReviewModelBase.ResolveRange(SourceRange range, bool reject)
    {
        var changes = _Session.GetBlocks().ToArray();
        var start = range.InclusiveStart;
        var end = range.ExclusiveEnd;

        _Session?.mapper?.Translate(ref start, false, CoordinateMapper2.CoordinateMode.Nearest);
        _Session?.mapper?.Translate(ref end, false, CoordinateMapper2.CoordinateMode.Nearest);

        var indexes = GetChangesInRange(new ReviewAnchor(start, AnchorKind.Range), new ReviewAnchor(end, AnchorKind.Range), changes);
        CompleteChanges(reject, changes, indexes);
    }

    /// <summary>
    /// Returns at most one index: the first change whose range contains the anchor, with both ends
    /// of the range counted as inside.
    /// </summary>
    private static List<int> GetChangeAtAnchor(ReviewAnchor anchor, EditChange[] changes)
    {
        var result = new List<int>();
        if (!anchor.IsValid)
            return result;

        for (int i = 0; i < changes.Length; i++)
        {
            var changeRange = anchor.GetRange(changes[i]);
            if (anchor.Position >= changeRange.InclusiveStart && anchor.Position <= changeRange.ExclusiveEnd)
            {
                result.Add(i);
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Ends of different kinds cannot be compared, so a selection with one end resolved in the
    /// editor and the other in the snapshot selects nothing. Scanning stops at the first change
    /// that lies after the selection.
    /// </summary>
    private static List<int> GetChangesInRange(ReviewAnchor start, ReviewAnchor end, EditChange[] changes)
    {
        var result = new List<int>();
        if (!start.IsValid || !end.IsValid || start.AnchorKind != end.AnchorKind)
            return result;

        var selectedRange = new SourceRange(start.Position, end.Position);
        for (int i = 0; i < changes.Length; i++)
        {
            var changeRange = start.GetRange(changes[i]);
            var comparison = RangeComparisons.Compare(changeRange, selectedRange);
            if (RangeComparisons.IsOverlapping(comparison))
                result.Add(i);
            else if (comparison == RangeComparison.After)
                break;
        }

        return result;
    }

    public void Finish(ChangeScope scope)
    {
        _Session?.Finish(scope);
        preferences?.TrySaveIfDirty();
    }

    /// <summary>
    /// The undo state is read before Finish, because Finish ends the session that holds it.
    /// </summary>
    public void FinishAndRevert(ChangeScope scope)
    {
        var undoState = _Session?.undoState;
        Finish(scope);

        if (undoState == null)
            return;

        undoState.RevertToState();
    }

    /// <summary>
    /// The tracker's views are included so a state can report changes even when no session is open.
    /// </summary>
    public ReviewState State => new ReviewState(_Session != null, _Tracker?.GetViews() ?? default(SessionBarViews));

    public event EventHandler StateChanged;

    public IEditorOwner Tracker
    {
        get => _Tracker;
        // Moves the StateChanged subscription from the old tracker to the new one and also
        // installs the new tracker as the document's edit filter.
        set
        {
            if (_Tracker != null)
                _Tracker.StateChanged -= OnTrackerStateChanged;

            _Tracker = value;
            if (_Document != null)
                _Document.EditFilter = value;

            if (_Tracker != null)
                _Tracker.StateChanged += OnTrackerStateChanged;

            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool HasSession => _Session?.IsActive ?? false;

    public bool IsSupported => true;

    private void OnTrackerStateChanged(object sender, EventArgs e)
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing without a session. The stored answer decides the result unless a message box
    /// service is given; in that case AskYesNo may prompt, and a changed answer is written to the
    /// preferences, which Finish then saves. A yes confirms every remaining change by finishing the
    /// review.
    /// </summary>
    public void ConfirmSaveSettings(MessageBoxService messageBoxes, ref bool cancel)
    {
        if (_Session == null)
            return;

        var confirm = preferences.Value.ConfirmAllOnSave;
        // A remembered answer is used without asking; a newly remembered one is stored.
        bool yes = confirm == ConfirmYes;
        if (messageBoxes != null)
        {
            var remembered = confirm;
            yes = messageBoxes.AskYesNo(ref confirm, "Do you want to confirm all suggested edits when saving files?");
            if (confirm != remembered)
                preferences.MarkUnsaved().ConfirmAllOnSave = confirm;
        }

        if (yes)
            Finish(ChangeSetConstants.AllChanges);
    }

    /// <summary>
    /// Per-line tag in the edited text. It carries the line's highlight kind, diff status and
    /// overlay type, the indentation change if any, and a count of the unresolved review actions on
    /// the line. One instance may be shared by several lines of the same range change.
    /// </summary>
    private class LineHighlightTag : IDiffTag, IHighlightSource, IOverlayStyle, IOverlayProvider<DiffLineOverlayType>
    {
        private ChangeSet.LineDiffInfo _IndentationDiff;
        private DetailProvider _Detail;
        private readonly ChangeReviewModel _Model;
        private int _PendingActions;
        /// <summary>
        /// NoHighlight means no text run has been seen yet; null means runs of different kinds were
        /// seen.
        /// </summary>
        private AdvancedTextHighlightKind? _TextKind = NoHighlight;

        public LineHighlightTag(ChangeReviewModel model, AdvancedTextHighlightKind kind, DiffLineStatus status, DiffLineOverlayType overlayType)
        {
            _Model = model;
            Kind = kind;
            Status = status;
            OverlayType = overlayType;
        }

        public AdvancedTextHighlightKind Kind { get; private set; }

        public DiffLineStatus Status { get; private set; }

        public DiffLineOverlayType OverlayType { get; private set; }

        public void Reset()
        {
            Kind = NoHighlight;
            Status = UnchangedStatus;
            OverlayType = NoOverlay;
        }

        /// <summary>
        /// Indentation only sets the status when no other status has been set. Equal indent lengths
        /// count as widened.
        /// </summary>
        public void SetDiff(ChangeSet.LineDiffInfo diff)
        {
            _IndentationDiff = diff;
            if (Status == UnchangedStatus)
                Status = diff.NewIndent.Length < diff.OldIndent.Length ? IndentNarrowedStatus : IndentWidenedStatus;
        }

        /// <summary>
        /// Run-length description of an indent: "\t\t  " gives "&lt;2 TABs&gt;&lt;2 spaces&gt;".
        /// Every character other than a tab is reported as spaces, and a single space reads "&lt;1
        /// spaces&gt;".
        /// </summary>
        private static string DescribeWhitespace(string text)
        {
            var result = new StringBuilder();
            int count = 0;
            char current = '\0';

            foreach (var ch in text)
            {
                if (ch == current)
                    count++;
                else
                {
                    // The first call sees count 0 for the initial '\0' and appends nothing.
                    AppendRun(result, current, count);
                    current = ch;
                    count = 1;
                }
            }

            AppendRun(result, current, count);
            return result.ToString();
        }

        private static void AppendRun(StringBuilder result, char ch, int count)
        {
            if (count <= 0)
                return;

            if (ch == '\t')
                result.Append(count > 1 ? string.Format("<{0} TABs>", count) : "<TAB>");
            else
                result.Append(string.Format("<{0} spaces>", count));
        }

        public string GetDescription()
        {
            if (_IndentationDiff.IsIndentationChange())
                return "Line indentation changed from:\n    " + DescribeWhitespace(_IndentationDiff.OldIndent) + "\nto:\n    " + DescribeWhitespace(_IndentationDiff.NewIndent);
            return null;
        }

        /// <summary>
        /// Folds each text highlight kind on the line into one overlay. The first kind sets it, a
        /// different later kind switches it to Mixed, and Mixed then stays. For example, a deletion
        /// followed by an insertion ends as Mixed.
        /// </summary>
        internal void UpdateOverlay(AdvancedTextHighlightKind kind)
        {
            if (_TextKind == NoHighlight)
                _TextKind = kind;
            else if (_TextKind != kind)
                _TextKind = null;

            if (!_TextKind.HasValue)
                OverlayType = MixedOverlay;
            else if (_TextKind == InsertedTextHighlight)
                OverlayType = TextInsertedOverlay;
            else if (_TextKind == DeletedTextHighlight)
                OverlayType = TextDeletedOverlay;
            else if (_TextKind == ReplacedTextHighlight)
                OverlayType = TextReplacedOverlay;
        }

        public void MarkInserted()
        {
            Kind = InsertedLineHighlight;
            Status = AddedStatus;
            OverlayType = InsertedOverlay;
        }

        public override string ToString()
        {
            return string.Format("Kind={0}, DiffStatus={1}, LineTagValue={2}", Kind, Status, OverlayType);
        }

        public IDetailSource GetDetail()
        {
            return _Detail ?? (_Detail = new DetailProvider(this));
        }

        /// <summary>
        /// Inserted and removed text together means Modified; with neither, the status is left as
        /// it was (for example an indentation status). Every action is counted and subscribed to,
        /// so the tag can clear itself when the last one resolves.
        /// </summary>
        public void SetChangeCounts(int insertedCount, int removedCount, IEnumerable<IReviewAction> actions)
        {
            if (insertedCount > 0 && removedCount > 0)
                Status = ModifiedStatus;
            else if (insertedCount > 0)
                Status = AddedStatus;
            else if (removedCount > 0)
                Status = RemovedStatus;

            foreach (var action in actions)
            {
                _PendingActions++;
                action.Resolved += OnActionResolved;
            }
        }

        private void OnActionResolved(IReviewAction action, ActionEventArgs args)
        {
            action.Resolved -= OnActionResolved;
            // Only the last resolved action clears status and overlay; LineTagCleared tells
            // RangeChangeItem that the line highlight needs a repaint. Kind is left unchanged
            // here.
            if (--_PendingActions == 0)
            {
                Status = UnchangedStatus;
                OverlayType = NoOverlay;
                args.LineTagCleared = true;
            }
        }

        /// <summary>
        /// Detail source handed to deletion markers; it always reports the deleted-text kind and
        /// follows the model's split-view setting.
        /// </summary>
        private class DetailProvider : IDetailSource, IHighlightSource
        {
            private readonly LineHighlightTag _Tag;

            public DetailProvider(LineHighlightTag tag)
            {
                _Tag = tag;
            }

            public AdvancedTextHighlightKind Kind => DeletedTextHighlight;

            public bool SplitViewEnabled => _Tag._Model.ShowSplitView;
        }
    }

    /// <summary>
    /// Tag for a range that removed lines. It holds one old-text segment per removed line and is
    /// later placed on the first new line of the range.
    /// </summary>
    private class ReplacedLineTag : LineHighlightTag, ChangeSet.IHighlightedChange, IChangeTag, IDiffTag
    {
        public ReplacedLineTag(ChangeReviewModel model, TokenDiff.TokenRange range)
            : base(model, NoHighlight, UnchangedStatus, NoOverlay)
        {
            Lines = new LineSegment2[range.OldLength];
        }

        public LineSegment2[] Lines { get; private set; }

        public void ClearLines()
        {
            Lines = null;
        }
    }

    /// <summary>
    /// Resolves a whole-line range change. It resets both line tags and drops the removed-line
    /// segments, which needs a relayout.
    /// </summary>
    private class LineChangeItem : IReviewAction
    {
        private readonly EditSession _EditSession;
        private readonly LineHighlightTag _InsertedTag;
        private readonly LineHighlightTag _ReplacedTag;
        private readonly EditChange _Block;

        public EditChange Block => _Block;

        public event TypedEventHandler<IReviewAction, ActionEventArgs> Resolved;

        public ReviewMarker GetMarker()
        {
            // Navigation goes to the first removed line while it exists; after Apply clears the
            // lines, this yields a marker on no segment.
            var firstLine = (_ReplacedTag as ReplacedLineTag)?.Lines?.FirstOrDefault();
            return new ReviewMarker(firstLine, null, 0);
        }

        public LineChangeItem(EditSession editSession, LineHighlightTag insertedTag, LineHighlightTag replacedTag, EditChange block)
        {
            _EditSession = editSession;
            _InsertedTag = insertedTag;
            _ReplacedTag = replacedTag;
            _Block = block;
        }

        public void Apply()
        {
            _InsertedTag?.Reset();
            _ReplacedTag?.Reset();

            var flags = ViewUpdateFlags.Highlights;
            if (_ReplacedTag is ReplacedLineTag replacedLines)
            {
                replacedLines.ClearLines();
                flags |= ViewUpdateFlags.Relayout;
            }

            Resolved?.Invoke(this, new ActionEventArgs());
            _EditSession.Invalidate(flags);
        }
    }

    /// <summary>
    /// Resolves an in-line inserted or replaced span by clearing its highlights; the view is only
    /// invalidated for highlights when the line tag cleared itself as a result.
    /// </summary>
    private class RangeChangeItem : IReviewAction
    {
        private readonly EditSession _EditSession;
        private readonly TextHighlight _NewHighlight;
        private readonly TextHighlight _OldHighlight;
        private readonly EditChange _Block;

        public EditChange Block => _Block;

        public event TypedEventHandler<IReviewAction, ActionEventArgs> Resolved;

        public ReviewMarker GetMarker()
        {
            return default;
        }

        public RangeChangeItem(EditSession editSession, TextHighlight newHighlight, TextHighlight oldHighlight, EditChange block)
        {
            _EditSession = editSession;
            _NewHighlight = newHighlight;
            _OldHighlight = oldHighlight;
            _Block = block;
        }

        public void Apply()
        {
            _NewHighlight.ClearKind();
            _OldHighlight?.ClearKind();

            var args = new ActionEventArgs();
            Resolved?.Invoke(this, args);

            var flags = ViewUpdateFlags.None;
            if (args.LineTagCleared)
                flags |= ViewUpdateFlags.Highlights;

            _EditSession.Invalidate(flags);
        }
    }

    /// <summary>
    /// Resolves a pure deletion by marking its deletion marker as resolved, which changes layout as
    /// well as drawing.
    /// </summary>
    private class DeletedLinesItem : IReviewAction
    {
        private EditSession _EditSession;
        private DeletionMarker _Marker;
        private readonly EditChange _Block;

        public EditChange Block => _Block;

        public event TypedEventHandler<IReviewAction, ActionEventArgs> Resolved;

        public ReviewMarker GetMarker()
        {
            return default;
        }

        public DeletedLinesItem(EditSession editSession, DeletionMarker marker, EditChange block)
        {
            _EditSession = editSession;
            _Marker = marker;
            _Block = block;
        }

        public void Apply()
        {
            _Marker.SetResolved(true);
            Resolved?.Invoke(this, new ActionEventArgs());
            _EditSession.Invalidate(ViewUpdateFlags.Redraw | ViewUpdateFlags.Relayout);
        }
    }

    /// <summary>
    /// Decides which side of the split view a line belongs to: inserted lines only on the new side,
    /// removed lines only on the old side, and other lines paired with their counterpart when one
    /// exists. Outside split view it returns the default pair.
    /// </summary>
    private class ReviewSelectionPolicy : ISelectionPolicy
    {
        private readonly ChangeReviewModel _Model;
        private readonly ReviewSelectionModel _SelectionModel;

        public ReviewSelectionPolicy(ChangeReviewModel model, ReviewSelectionModel selectionModel)
        {
            _Model = model;
            _SelectionModel = selectionModel;
        }

        public int? HitTest(double x, double y)
        {
            return null;
        }

        public bool TryResolve(SourceCaret caret, out SourceCaret start, out SourceCaret end)
        {
            start = end = caret;
            return false;
        }

        public ReviewSelectionPair GetSelectionPair(KeyboardInputInfo line)
        {
            if (!_Model.ShowSplitView)
                return default;

            var tag = line.GetTags(true)?.OfType<LineHighlightTag>()?.FirstOrDefault();
            if (tag != null)
            {
                if (tag.Kind == InsertedLineHighlight)
                    return new ReviewSelectionPair(null, line);
                if (tag.Kind == RemovedLineHighlight)
                    return new ReviewSelectionPair(line, null);
            }

            if (line.GetCounterpart() != null)
                return new ReviewSelectionPair(line.GetCounterpart(), line);

            return new ReviewSelectionPair(null, line);
        }
    }

    /// <summary>
    /// Holds everything owned by one review: the change set, edit session, pre-edit snapshot,
    /// coordinate mapper, command registration and undo state. Dispose releases the edit session,
    /// mapper and registration.
    /// </summary>
    private class ReviewSession : IDisposable, Changeset, IExportableChangeset
    {
        private readonly ChangeSet _Diff;
        private readonly ChangeReviewModel _Owner;
        public readonly EditSession editSession;
        public readonly TextSnapshot lineBuffer;
        public readonly CoordinateMapper mapper;
        private readonly IDisposable _Registration;
        public readonly IUndoStateReference undoState;
        private bool _Disposed;

        public ChangeSet Diff => _Diff;

        public bool IsActive { get; private set; } = true;

        public ReviewSession(ChangeReviewModel owner, ChangeSet diff, EditSession editSession, TextSnapshot lineBuffer, CoordinateMapper mapper, IDisposable registration, IUndoStateReference undoState)
        {
            _Owner = owner;
            _Diff = diff;
            this.editSession = editSession;
            this.lineBuffer = lineBuffer;
            this.mapper = mapper;
            _Registration = registration;
            this.undoState = undoState;
        }

        /// <summary>
        /// Uses the owner's document without a null check.
        /// </summary>
        public void Deactivate()
        {
            IsActive = false;
            _Owner._Document.RefreshBackend(BackendRefreshFlags.None);
        }

        /// <summary>
        /// Ending goes through the owner's BeginSession(null, null), which disposes this session
        /// before Finished is raised with the scope.
        /// </summary>
        public void Finish(ChangeScope scope)
        {
            _Owner.BeginSession(null, null);
            Finished?.Invoke(this, scope);
        }

        public event ChangesetListener Finished;

        /// <summary>
        /// Undoes the suggested edits and ends the review, as the owner's FinishAndRevert does; a
        /// review that has already ended has nothing left to revert.
        /// </summary>
        public void Revert(ChangeScope scope)
        {
            if (ReferenceEquals(_Owner._Session, this))
                _Owner.FinishAndRevert(scope);
        }

        public void Dispose()
        {
            _Disposed = true;
            ((IDisposable)editSession).Dispose();
            ((IDisposable)mapper)?.Dispose();
            _Registration?.Dispose();
        }

        /// <summary>
        /// Only changes still marked Pending are returned, so accepted and rejected ones drop out
        /// of navigation, selection and the pending count.
        /// </summary>
        public IEnumerable<EditChange> GetBlocks()
        {
            return Diff.EnumerateEditChanges(true).Where(change => change.GetDecision() == ChangeDecision.Pending);
        }

        public void GoToStart()
        {
            _Owner.NavigateTo(false, new SourceCoordinates(0, 0));
        }

        /// <summary>
        /// Writes two files: the edited text together with the diff and foldings at path, and the
        /// pre-edit snapshot alone at the same path with an .orig extension. It throws when the
        /// document has no tokenizer.
        /// </summary>
        public void Export(string path)
        {
            var tokenizer = _Owner._Document.LanguageTokenizer;
            if (tokenizer == null)
                throw new Exception("Missing tokenizer");

            var foldings = _Owner._Document.Folding.GetFoldings();
            var exporter = new SyntaxBinaryExporter(tokenizer);
            exporter.ExportBytes(lineBuffer.GetModel(), _Owner._Editor.GetModel(), _Owner._Session.Diff, foldings).SaveToFile(path);
            exporter.ExportBytes(null, lineBuffer.GetModel(), null, null).SaveToFile(Path.ChangeExtension(path, ".orig"));
        }
    }

    /// <summary>
    /// Change source for the transaction that applies the suggested edits; it decides whether
    /// undoing that transaction may proceed.
    /// </summary>
    private class UndoPromptHandler : ChangeSource, IEditTransaction, IUndoProvider, IUndoContext
    {
        private ChangeReviewModel _Model;
        private object _EditSession;

        public UndoPromptHandler(ChangeReviewModel model, object editSession)
        {
            _Model = model;
            _EditSession = editSession;
        }

        public IUndoContext Context => this;

        public bool ConfirmUndo(MessageBoxService messageBoxes)
        {
            // An undo for a session that is no longer current goes ahead without a prompt.
            // Otherwise the tracker's answer takes precedence when it gives one.
            if (!ReferenceEquals(_Model._Session?.editSession, _EditSession))
                return true;

            var trackerAnswer = _Model.Tracker?.ConfirmUndo(messageBoxes);
            if (trackerAnswer.HasValue)
                return trackerAnswer.Value;

            var answer = messageBoxes.Ask("Do you want to undo all the suggested edits and finish reviewing them?");
            // Any answer other than false ends the review on all changes and lets the undo
            // proceed.
            if (answer == false)
                return false;

            _Model.Finish(ChangeSetConstants.AllChanges);
            return true;
        }
    }

    /// <summary>
    /// A position plus the kind of range it must be compared with: Caret compares against a
    /// change's old range, and Range against its new range. None, or an invalid position, makes the
    /// anchor invalid.
    /// </summary>
    private struct ReviewAnchor
    {
        public SourceCoordinates Position;
        public AnchorKind AnchorKind;

        public ReviewAnchor(SourceCoordinates position, AnchorKind kind)
        {
            Position = position;
            AnchorKind = kind;
        }

        public bool IsValid => AnchorKind != AnchorKind.None && Position.Valid;

        public SourceRange GetRange(EditChange change)
        {
            if (AnchorKind == AnchorKind.Caret)
                return change.GetOldRange();
            if (AnchorKind == AnchorKind.Range)
                return change.GetNewRange();
            return SourceRange.Invalid;
        }
    }

    /// <summary>
    /// Snapshot for the session bar; HasChanges is true while a session is open or while the
    /// tracker has a view to show.
    /// </summary>
    public struct ReviewState
    {
        public bool hasSession;
        public SessionBarViews details;

        public bool HasChanges => hasSession || details.PrimaryView != null || details.SecondaryView != null;

        public ReviewState(bool hasSession, SessionBarViews details)
        {
            this.hasSession = hasSession;
            this.details = details;
        }
    }

    /// <summary>
    /// Commands registered against the editor's systematic node while a session exists; each
    /// variant attribute passes its bool into the method's second parameter.
    /// </summary>
    [CommandGroup("Editor.Review", MenuPath = "_Edit/Review")]
    public class CommandTargetImpl : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget, ICollapseCallback
    {
        private ChangeReviewModel _Model;

        public CommandTargetImpl(ChangeReviewModel model)
        {
            _Model = model;
        }

        [Command("Go to Next Change", false)]
        [CommandVariant("Go to Previous Change", true)]
        public void NavigateSuggestedEdits(CommandContext2 context, bool previous)
        {
            _Model.NavigateTo(previous);
        }

        [Command("Accept Selected Change(s)", false, ContextMenuPath = "Editor/Review/")]
        [CommandVariant("Reject Selected Change(s)", true, ContextMenuPath = "Editor/Review/")]
        public void CompleteSelectedEdit(CommandContext2 context, bool reject)
        {
            _Model.CompleteSelected(reject);
        }

        [Command("Toggle Side-by-side View", false, ContextMenuPath = "Editor/Review/")]
        public void ToggleSideBySideView(CommandContext2 context)
        {
            _Model.ShowSplitView = !_Model.ShowSplitView;
        }
    }

    /// <summary>
    /// None marks an anchor as invalid; Caret and Range select old-range and new-range comparison
    /// in ReviewAnchor.GetRange.
    /// </summary>
    private enum AnchorKind
    {
        None = 0,
        Caret = 1,
        Range = 2,
    }
}
