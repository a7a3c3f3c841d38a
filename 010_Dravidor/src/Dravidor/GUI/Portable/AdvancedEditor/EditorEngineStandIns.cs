using System;
using System.Collections.Generic;
using Avalonia.Media;
using DravidorDevTools.Editor.Interfaces;

// Stand-in: the names the editor's adornments and layers are written against. The layout engine
// behind the advanced editor (line layout, wrapping, structured positions) is not part of this
// library; these types carry what the library's own code reads from them.
namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>One line of the text shown by the editor.</summary>
    public class TextLine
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

        /// <summary>
        /// The annotations attached to the line (data tags, diff marks...). Lines here have no
        /// parent whose annotations they could inherit, so both values of
        /// <paramref name="includeInherited"/> give the line's own.
        /// </summary>
        public IEnumerable<object> GetAnnotations(bool includeInherited) => _annotations;

        internal void AddAnnotation(object annotation) => _annotations.Add(annotation);

        internal bool RemoveAnnotation(object annotation) => _annotations.Remove(annotation);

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

    /// <summary>A selected span: from Start to End as the user made it, not ordered.</summary>
    public struct TextRange
    {
        public TextPosition Start;
        public TextPosition End;
    }

    /// <summary>The laid-out text of a document.</summary>
    public class LayoutDocument
    {
        public LayoutDocument(IReadOnlyList<TextLine> lines) => Lines = lines;

        public IReadOnlyList<TextLine> Lines { get; }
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
