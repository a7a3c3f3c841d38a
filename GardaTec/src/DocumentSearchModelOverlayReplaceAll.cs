/*
 * Applies one workspace-wide replace-all as a single undoable unit across several files. AddFile
 * resolves each matched file, precomputes its replacement edits and records the document's undo
 * state beforehand. ApplyAll then applies each file's edits inside an edit scope owned by this
 * operation and records the undo state afterwards. When undo reaches the operation, ConfirmRevert
 * decides whether to roll every file back, prompting when files have been closed or edited since.
 */
using Dravidor.Core;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;

partial class DocumentSearchModel
{
    class ReplaceAllOperation : IEditTransaction, IUndoProvider, IUndoContext
    {
        bool filesClosed;
        bool reverted;
        string searchText;
        string replaceText;
        int fileCount;
        int occurrenceCount;
        public int FileCount { get => fileCount; private set => fileCount = value; }
        public int OccurrenceCount { get => occurrenceCount; private set => occurrenceCount = value; }

        List<FileReplaceState> files = new List<FileReplaceState>();

        public ReplaceAllOperation()
        {
        }

        public ReplaceAllOperation(string searchText, string replaceText) : this()
        {
            this.searchText = searchText;
            this.replaceText = replaceText;
        }

        /// <summary>
        /// Closing any affected pane sets this permanently for the operation.
        /// </summary>
        private void OnDocumentClosed(object? sender, EventArgs? e)
        {
            filesClosed = true;
        }

        public IUndoContext UndoOperation => this;
        private string UndoDescription => $"undo replacing '{searchText}' with '{replaceText}', rolling back {FileCount} files to their state just before replacement";
        public string Summary => $"Replaced {OccurrenceCount} occurences of '{searchText}' in {FileCount} files";

        /// <summary>
        /// Once reverted, it returns true. With closed files, it returns the user's answer and
        /// schedules nothing. With no later edits, it schedules the revert without asking and
        /// returns false. Otherwise it schedules the revert only on a yes answer, and it returns
        /// false in both cases.
        /// </summary>
        public bool ConfirmRevert(MessageBoxService prompt)
        {
            if (reverted)
                return true;

            // A file with no recorded after-state counts as edited.
            var hasEdits = files.Any(y => y.afterState?.HasEditsSince ?? true);
            if (filesClosed)
            {
                if (prompt.Ask($"This will {UndoDescription}.\nHowever, as some of the other affected files have been closed, only the current file will be reverted. Proceed?") == true)
                    return true;
                return false;
            }

            if (!hasEdits)
            {
                prompt.Scheduler.Async(RevertAll, DispatchPriority.Normal);
                return false;
            }

            if (prompt.Ask($"This will {UndoDescription}.\nALL SUBSEQUENT EDITS TO THESE FILES WILL BE ROLLED BACK!\nProceed?") == true)
            {
                prompt.Scheduler.Async(RevertAll, DispatchPriority.Normal);
            }
            return false;
        }

        private void RevertAll()
        {
            // Set before reverting, so a later ConfirmRevert returns true. An exception ends the
            // loop, leaving any later files unreverted, and is not rethrown.
            reverted = true;
            try
            {
                foreach (var r in files)
                    r.beforeState.RevertToState();
            }
            catch (Exception)
            {

            }
        }

        public void AddFile(DocumentSearchModel model, MatchRecord res, FindQuery query)
        {
            // Throws unless the file resolves to an undoable document with a pane. With 3 ranges
            // in one file and 2 in another, the counts end at 2 files and 5 occurrences.
            var doc = model.provider.ResolveDocument(res.Path, false) as IUndoableDocument;
            var wpd = (doc != null ? doc.Pane : null) ?? throw new Exception("Failed to open " + res.Path);
            FileCount++;
            OccurrenceCount += res.Ranges.Length;

            wpd.Closed += OnDocumentClosed;
            files.Add(new FileReplaceState { view = doc, document = wpd, edits = query.CreateReplacements(res.Ranges, wpd.GetTextBuffer(), model.replaceText), beforeState = doc.GetUndoStateReference() });
        }

        public void ApplyAll()
        {
            foreach (var r in files)
            {
                // Each batch runs inside an edit scope owned by this operation, and the undo state
                // taken just afterwards is what ConfirmRevert compares against.
                using (r.document.GetTextBuffer().BeginEdit(this))
                    r.document.GetTextBuffer().ApplyEditBatch(new SearchEditContext(), r.edits);
                r.afterState = r.view.GetUndoStateReference();
            }
        }

        /// <summary>
        /// view supplies undo states; document is its pane, which supplies the text buffer.
        /// </summary>
        class FileReplaceState
        {
            public EditorDocument5 document;
            public TextEdit[] edits;
            public IUndoStateReference beforeState;
            public IUndoStateReference afterState;
            public IUndoableDocument view;
        }
    }
}
