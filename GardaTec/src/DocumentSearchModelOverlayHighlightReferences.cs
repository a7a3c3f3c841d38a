/*
 * Gives search match highlights their own type; it adds nothing to TextHighlight and passes the
 * document, range and kind straight through.
 */
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using Dravidor.Core;

partial class DocumentSearchModel
{
    private class SearchHighlight : TextHighlight
    {
        public SearchHighlight(EditorDocument2 doc, SourceRange r, AdvancedTextHighlightKind kind)
            : base(doc, r, kind)
        {

        }
    }
}
