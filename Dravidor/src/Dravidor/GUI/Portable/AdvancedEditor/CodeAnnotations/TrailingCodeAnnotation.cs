namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
    /// <summary>A note shown after the text of a line: an icon and a summary.</summary>
    public class TrailingCodeAnnotation
    {
        public object Icon { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>An annotation that does something when clicked.</summary>
    public interface IClickableAnnotation
    {
        void OnClick();
    }
}
