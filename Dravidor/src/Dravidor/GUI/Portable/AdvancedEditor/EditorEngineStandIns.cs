using System;
using System.Collections.Generic;
using Avalonia.Media;
using DravidorDevTools.Editor.Interfaces;

// The names the editor's adornments and layers are written against: the lines, positions and
// views of the editor's layout (AdvancedEditorPresenter), which shows every line unwrapped, as one
// run of text. These types carry what the library's own code reads from them.
namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>One line of the text shown by the editor.</summary>
    public class TextLine : IDebugLine
    {
        readonly List<object> _annotations;

        public TextLine(int index, string text, params object[] annotations)
        {
            Index = index;
            Text = text ?? "";
            _annotations = new List<object>(annotations ?? Array.Empty<object>());
        }

        /// <summary>The zero-based number of the line in its document.</summary>
        public int Index { get; internal set; }

        public string Text { get; internal set; }

        public TextLineStatusKind Status { get; set; }

        public TextLineStatusKind GetLineStatus() => Status;

        /// <summary>The one-based line number, as the line number bar shows it.</summary>
        public string GetLineNumberText() => (Index + 1).ToString();

        public int GetLineNumber() => Index;

        /// <summary>
        /// The annotations attached to the line (data tags, diff marks...). Lines here have no
        /// parent whose annotations they could inherit, so both values of
        /// <paramref name="includeInherited"/> give the line's own.
        /// </summary>
        public IEnumerable<object> GetAnnotations(bool includeInherited) => _annotations;

        internal void AddAnnotation(object annotation) => _annotations.Add(annotation);

        internal void RemoveAnnotations(Predicate<object> match) => _annotations.RemoveAll(match);

        /// <summary>
        /// The runs of the line that carry a marker (a reference, an underline span...): here, one
        /// for each annotation attached to the line.
        /// </summary>
        public IEnumerable<TextSegment> GetSegments()
        {
            foreach (var annotation in _annotations)
                yield return new TextSegment(annotation);
        }

        /// <summary>
        /// Where a character offset falls in the laid-out line, as StructuredPositionToPixels takes
        /// it. The lines here are one run of text, so the flags (which of two runs an offset at
        /// their boundary goes to) change nothing; an offset outside the text is invalid.
        /// </summary>
        public LineLocation LocateOffset(int charOffset, TextLocationFlags flags)
            => new LineLocation(null, charOffset >= 0 && charOffset <= Text.Length ? charOffset : -1);

        public override string ToString() => Text;
    }

    /// <summary>A position inside the structure of a line (a nested run of text).</summary>
    public class StructuredPosition
    {
    }

    /// <summary>A run of a line's text and the marker placed on it.</summary>
    public class TextSegment
    {
        readonly object _marker;

        public TextSegment(object marker) => _marker = marker;

        public object GetMarker() => _marker;
    }

    /// <summary>
    /// A position in a laid-out line: the nested run it is in (null for the line's own text) and
    /// the offset in that run; -1 when the position is not in the line.
    /// </summary>
    public readonly struct LineLocation
    {
        public LineLocation(StructuredPosition source, int position)
        {
            Source = source;
            Position = position;
        }

        public StructuredPosition Source { get; }
        public int Position { get; }

        public bool IsValid() => Position >= 0;
    }

    /// <summary>A position in the laid-out text: its line, the nested run in it (null for the line's own text) and the offset there.</summary>
    public struct LinePosition
    {
        public TextLine Line;
        public StructuredPosition Node;
        public int Offset;

        public LinePosition(TextLine line, int offset)
        {
            Line = line;
            Node = null;
            Offset = offset;
        }
    }

    /// <summary>A selected span: from Start to End as the user made it, not ordered.</summary>
    public struct TextRange
    {
        public LinePosition Start;
        public LinePosition End;

        public bool IsNonEmpty() => Start.Line != null && End.Line != null && (Start.Line != End.Line || Start.Node != End.Node || Start.Offset != End.Offset);

        /// <summary>The same span with Start first, in the order the view shows the lines.</summary>
        public TextRange Normalize(EditorView view)
        {
            int order = LineComparer.Compare(view, Start.Line, End.Line);
            return order > 0 || (order == 0 && Start.Offset > End.Offset) ? new TextRange { Start = End, End = Start } : this;
        }
    }

    /// <summary>The order of lines in a view.</summary>
    public static class LineComparer
    {
        /// <summary>Below zero when <paramref name="a"/> is shown before <paramref name="b"/>; the view shows the lines of its document in their order.</summary>
        public static int Compare(EditorView view, TextLine a, TextLine b) => a.Index.CompareTo(b.Index);
    }

    /// <summary>Maps a range of the text onto the two views of a split view.</summary>
    public abstract class DocumentRangeMapper
    {
        public abstract bool TryMapRange(TextRange range, out TextRange primary, out TextRange secondary);
    }

    /// <summary>What an editor view shows: the text, only its metrics, or nothing of it.</summary>
    public enum EditorViewMode
    {
        Normal,
        NoText,
        Metrics,
        Secondary,
    }

    /// <summary>One view of a document in an editor.</summary>
    public class EditorView
    {
        public EditorView(EditorViewMode mode) => Mode = mode;

        public EditorViewMode Mode { get; }

        /// <summary>None: the editor shows a document in one view, never split into two.</summary>
        public DocumentRangeMapper GetRangeMapper() => null;
    }

    /// <summary>The name of the settings folder that a theme class of the editor is stored under.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EditorCategoryAttribute : Dravidor.Core.Settings.SettingsCategoryAttribute
    {
        public EditorCategoryAttribute(string name) : base(name)
        {
        }
    }
}

/// <summary>A line of a document as the editor's layout knows it, for the debugger's margins and highlights.</summary>
public interface IDebugLine
{
    /// <summary>The zero-based line of the document this layout line shows.</summary>
    int GetLineNumber();
}
