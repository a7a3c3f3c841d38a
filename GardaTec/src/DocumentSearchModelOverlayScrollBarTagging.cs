/*
 * Owns the current search highlights and feeds them to the editor's scroll bar as marker tags.
 * While alive, it listens for text changes: edits not tagged SearchEditContext reset the model's
 * replace anchor and search mode. Unless the current result has already been applied by a
 * replace-all, a change reruns the search. Disposing releases the edit session, stops listening
 * and clears the scroll marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Interfaces;

using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;

partial class DocumentSearchModel
{
    class SearchHighlightManager : ITagCollection<ScrollBarTagType>, IDisposable
    {
        DocumentSearchModel model;
        EditSession editSession;//may be NULL if disposed
        readonly List<SearchHighlight> highlights;
        int generation;

        public int Generation { get => generation; private set => generation = value; }

        public SearchHighlightManager(DocumentSearchModel owner, EditSession session, List<SearchHighlight> hls)
        {
            model = owner;
            editSession = session;
            highlights = hls;
            model.context.Navigation.GetTextBuffer().GetChangeNotifier().SubscribeTextChanged(OnDocumentChanged, (DelayPriority)4000);
        }

        private void OnDocumentChanged(DocumentModel? sender, TextChangeEventArgs e)
        {
            if (!(e.Origin is SearchEditContext))
            {
                //Normal text editing
                DisposeHelper.Dispose(ref model.replaceStartAnchor);
                model.searchMode = SearchMode.None;
            }
            // A change that comes from an applied replace-all does not rerun the search.
            if (model?.session.CurrentResult?.IsApplied == true)
                return;

            if (editSession != null)
            {
                model.RunSearch(false);
                foreach (var hl in highlights)
                {
                    if (hl.StartAnchor?.TakeEditCount() + hl.EndAnchor?.TakeEditCount() > 0)
                    {
                        model.RunSearch(false);
                        break;
                    }
                }
            }
        }

        public void Dispose()
        {
            DisposeHelper.Dispose(ref editSession);
            model.context.Navigation.GetTextBuffer().GetChangeNotifier().UnsubscribeTextChanged(OnDocumentChanged);
            model.context.UpdateScrollMarks(null);
        }

        public IEnumerable<HighlightBlock<ScrollBarTagType>> GetHighlightBlocks()
        {
            return highlights.Select(hl => new HighlightBlock<ScrollBarTagType>(ScrollBarTagType.Marker, hl.StartCoordinates.Line, hl.EndCoordinates.Line - hl.StartCoordinates.Line + 1));
        }

        internal void IncrementGeneration()
        {
            Generation++;
        }

        internal void Register()
        {
            model.context.UpdateScrollMarks(this);
        }
    }
}
