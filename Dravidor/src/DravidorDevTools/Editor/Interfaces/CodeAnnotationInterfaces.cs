using Dravidor.ObjectSystem.Keyboard;

namespace DravidorDevTools.Editor.Interfaces
{
    /// <summary>A piece of a code annotation link: a text or a glyph.</summary>
    public interface IUniversalCodeAnnotationElement
    {
    }

    public interface ITextBasedCodeAnnotationElement : IUniversalCodeAnnotationElement
    {
        string Text { get; }
    }

    public interface IGlyphAnnotationElement : IUniversalCodeAnnotationElement
    {
        object Glyph { get; }
    }

    /// <summary>A clickable link of a code annotation label, made of elements.</summary>
    public interface IClickableCodeAnnotationLink
    {
        IUniversalCodeAnnotationElement[] Elements { get; }
        void HandleClick(PortableKeyModifiers modifiers);
    }

    /// <summary>A link that shows no hover highlight while HideHighlight is true.</summary>
    public interface IClickableCodeAnnotationLinkWithHighlightHiding
    {
        bool HideHighlight { get; }
    }
}
