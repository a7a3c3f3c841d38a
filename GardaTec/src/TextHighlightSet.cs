/*
 * Keeps the highlights for one document. AddHighlight creates a TextHighlight tied to this set,
 * and disposing that highlight removes it again; both steps raise Changed. Highlights returns an
 * array copy, so callers can enumerate it while highlights are added or removed.
 */
using System;
using System.Collections.Generic;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;

public class TextHighlightSet
{
    readonly EditorDocument2 myDocument;
    List<TextHighlight> myHighlightRegions = new List<TextHighlight>();

    public TextHighlightSet(EditorDocument2 document)
    {
        myDocument = document;
    }

    public IEnumerable<ITextHighlight2> Highlights => myHighlightRegions.ToArray();

    public event EventHandler Changed;

    public TextHighlight AddHighlight(SourceRange sourceRange, AdvancedTextHighlightKind highlightKind)
    {
        var changeAnchoredTextRegion = new TextHighlight(this, sourceRange, highlightKind);
        myHighlightRegions.Add(changeAnchoredTextRegion);
        Changed?.Invoke(this, EventArgs.Empty);
        return changeAnchoredTextRegion;
    }
    /// <summary>
    /// Reached through TextHighlight.Dispose; Changed fires even when the region is already gone,
    /// e.g. on a second Dispose.
    /// </summary>
    void RemoveHighlight(TextHighlight region)
    {
        myHighlightRegions.Remove(region);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public class TextHighlight : SourceSpan, ITextHighlight2, IHighlightSource, IRegionState, IHighlightMarker
    {
        readonly TextHighlightSet myParent;
        readonly AdvancedTextHighlightKind myHighlightKind;

        public TextHighlight(TextHighlightSet parent, SourceRange sourceRange, AdvancedTextHighlightKind highlightKind) : base(parent.myDocument, sourceRange)
        {
            myParent = parent;
            myHighlightKind = highlightKind;
        }

        public AdvancedTextHighlightKind HighlightKind => myHighlightKind;

        /// <summary>
        /// The span is disposed first, then the highlight leaves the set.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            myParent.RemoveHighlight(this);
        }
    }
}
