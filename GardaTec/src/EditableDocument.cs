/*
 * Adapts a language service's active session into a StructuredEditingContext: it exposes the
 * session's path, key and temporary flag, resolves paths and editing settings, and forwards the
 * service's settings-changed event. The constructor fixes an anchor cursor when the context is
 * built and throws if no session is active. BeginStructuralEdit opens or reuses a session and
 * wraps it in a nested StructuralEdit. That edit claims the session's changeset model by setting
 * its Tracker to the owner. A second claim on the same model throws until Dispose releases the
 * first one.
 */
using System;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Parsing;
using DravidorDevTools.Parsing.SemanticOutline;

internal class EditableDocument : StructuredEditingContext
{
    public EditableDocument(DocumentLanguageService service, RootedSemanticOutlineNode node, ConfigurationState configuration)
    {
        languageService = service;
        targetNode = node;
        options = configuration;
        // With no active session there is nothing to anchor to, so construction fails instead of
        // producing a context without a path.
        SourceDocument document = languageService.ActiveSession ?? throw new Exception("No source is active");
        SourceCoordinates pos = document.Settings.GetCaret();
        // A given outline node's primary location overrides the caret, so the anchor points at the
        // node rather than at where the cursor happens to be.
        if (targetNode != null)
            pos = targetNode.PrimaryLocation;
        anchor = new EditCursor(document.FilePath, pos);
    }

    /// <summary>
    /// Returns the default DocumentPath when no session is active.
    /// </summary>
    public DocumentPath Path { get { return languageService.ActiveSession?.FilePath ?? default; } }
    public string Title { get { return languageService?.ActiveSession?.DocumentKey; } }
    /// <summary>
    /// True only when the active session's Context4 implements ITemporaryIndexSettings; with no
    /// service or session it is false.
    /// </summary>
    public bool IsTemporary { get { return (languageService?.ActiveSession?.Context4 is ITemporaryIndexSettings); } }
    public EditCursor Anchor { get { return anchor; } }
    public ConfigurationState Options { get { return options; } }

    private readonly DocumentLanguageService languageService;
    private readonly RootedSemanticOutlineNode targetNode;
    private readonly EditCursor anchor;
    private readonly ConfigurationState options;
    /// <summary>
    /// Subscriptions go straight to the service's SettingsChanged, so a handler stays registered on
    /// the service until it is removed through this event.
    /// </summary>
    public event EventHandler<SettingsChangedEventArgs> DocumentsUpdated
    {
        add
        {
            languageService.SettingsChanged += value;
        }

        remove
        {
            languageService.SettingsChanged -= value;
        }
    }

    public void ApplyEdit(IOverlayContent edit)
    {
        // Does nothing when no session is active.
        languageService.ActiveSession?.ShowPopup(edit);
    }

    public EditPatchResult BeginStructuralEdit(DravidorDevTools.Documents.DocumentPath path, IEditorOwner owner, EditorMode filter)
    {
        // The primary pane is always requested; OpenInSecondaryPane in the filter adds the
        // secondary slot, giving Primary | Secondary.
        PaneSlot f = PaneSlot.Primary;
        if ((filter & EditorMode.OpenInSecondaryPane) != 0)
            f |= PaneSlot.Secondary;
        return new StructuralEdit(languageService.GetOrOpenSession(path, f), owner);
    }

    /// <summary>The language of the document: the guidelines of the session are those written for it.</summary>
    public string GetSessionID() => languageService.ActiveSession?.DocumentKey;

    public DocumentPath ResolvePath(string name = null, DocumentPath basePath = default)
    {
        return languageService.ResolvePath(name, basePath);
    }

    public EditingParameters GetEditingParameters(DocumentPath path)
    {
        // Asks for the session with no pane slot; if none comes back, the service's default
        // language text settings are returned.
        var f = languageService.GetOrOpenSession(path, PaneSlot.None);
        if (f != null)
            return f.EditSettings;
        return languageService.DefaultLanguageSettings.Text;
    }

    /// <summary>
    /// Holds the claim on one document's changeset model for as long as the structural edit lasts.
    /// </summary>
    class StructuralEdit : EditPatchResult, System.IDisposable
    {
        public StructuralEdit(SourceDocument document, IEditorOwner owner)
        {
            this.document = document;
            this.owner = owner;
            var model = this.document?.Context2;
            // A null document or a null Context2 both end here, so every later member can rely on
            // Context2 having been present at construction.
            if (model == null)
                throw new System.InvalidOperationException("Missing changeset model for source");
            // Only one owner may track a model at a time; this check runs before the claim, so a
            // failed construction leaves the existing tracker in place.
            if (model.Tracker != null)
                throw new Exception($"{this.document.FilePath} is already being structurally edited");
            model.Tracker = owner;
        }

        private SourceDocument document;
        private readonly IEditorOwner owner;
        public bool IsBusy { get { return document.Document.StateFlags.HasFlag(DocumentStateFlags.Busy); } }

        public void Dispose()
        {
            var model = document?.Context2;
            if (model != null)
            {
                var p = owner;
                // The tracker is cleared only while it is still this owner, so a later claim by
                // another owner is left alone and a second Dispose has no effect.
                if (model.Tracker == p)
                    model.Tracker = null;
            }
        }

        public Changeset ApplyStructuralEdit(TextEditCollection content, RootedSemanticOutlineNode[] outline)
        {
            var ep = document.EditSettings;
            // Indentation is normalized only when the indent size is positive; with zero the edits
            // are applied as given.
            if (ep.Indentation.IndentSize > 0)
                content.NormalizeIndentation(ep);
            // The edits are turned into a change set against the current full text and file path,
            // then a review session starts on Context2 together with the outline.
            return document.Context2.BeginSession(content.ToChangeSet(document.GetDocumentText(), document.FilePath.FullPath), outline);
        }

        public StructurallyEditableDocumentCheckpoint CreateCheckpoint(CheckpointParts parts)
        {
            // Parts not requested stay null in the checkpoint; the undo-state reference is always
            // captured.
            string t = null;
            if ((parts & CheckpointParts.Text) != 0)
                t = document.GetDocumentText();
            RootedSemanticOutlineNode[] nodes = null;
            if ((parts & CheckpointParts.Outline) != 0)
                nodes = document.Context3?.GetTopLevelNodes();
            return new StructurallyEditableDocumentCheckpoint(document.GetUndoStateReference(), t, nodes);
        }

        public void EnterEditMode()
        {
            // Forces a reparse on entry, whereas Refresh passes no flags.
            document.RefreshBackend(BackendRefreshFlags.ForceReparse);
        }

        /// <summary>The document's text was put back (e.g. a step was reverted): it is parsed again.</summary>
        public void Refresh()
        {
            document.RefreshBackend(BackendRefreshFlags.None);
        }

        /// <summary>No change of the document's review is still waiting for a decision.</summary>
        public bool IsFullyReviewed()
        {
            var review = document.Context2;
            return review == null || !review.HasSession || review.PendingCount == 0;
        }

        /// <summary>Closes the document's window (a temporary file of the session).</summary>
        public void Close()
        {
            document.CloseWindow();
        }

        public void ExitEditMode()
        {
            document.FocusHost();
        }
    }
}
