using DravidorDevTools.Editor.Interfaces;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
    /// <summary>
    /// A link that typically has arguments to a specific type of the action
    /// </summary>
    public interface IClickableLinkWrapper
    {
        /// <summary>
        /// This is the link that gets activated; HighlightLink controls only whether it is drawn
        /// highlighted.
        /// </summary>
        IClickableCodeAnnotationLink Link { get; }
        bool HighlightLink { get; }
    }
}
