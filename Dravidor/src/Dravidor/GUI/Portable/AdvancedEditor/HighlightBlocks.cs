using System;
using System.Collections.Generic;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>
    /// A run of a document (lines or offsets, as the document counts them) highlighted with one
    /// kind, such as a search result or a changed line that the scroll bar marks.
    /// </summary>
    public readonly struct HighlightBlock<T> where T : Enum
    {
        public HighlightBlock(T highlightKind, int startOffset, int length)
        {
            HighlightKind = highlightKind;
            StartOffset = startOffset;
            Length = length;
        }

        public T HighlightKind { get; }
        public int StartOffset { get; }
        public int Length { get; }

        public int GetEndOffset() => StartOffset + Length;

        public override string ToString() => $"{HighlightKind}@{StartOffset}+{Length}";
    }

    /// <summary>
    /// The highlighted blocks of a document, in ascending order. Generation changes whenever the
    /// blocks do, so that what was drawn from them can be kept until then.
    /// </summary>
    public interface IHighlightDocument<T> where T : Enum
    {
        int Generation { get; }
        IEnumerable<HighlightBlock<T>> GetHighlightBlocks();
    }
}
