using Avalonia.Media;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    /// <summary>
    /// How one value is presented by the rule-based controls: the text and image (or animation)
    /// shown for the value whose text is <see cref="Value"/>.
    /// </summary>
    public class PresentationRule
    {
        public string Value { get; set; }
        public string Text { get; set; }
        public IImage Image { get; set; }
        /// <summary>The size, in pixels, the image is shown at whatever its own size.</summary>
        public int ForcedImageSize { get; set; }
        public AnimatedImageCollection Animation { get; set; }
    }
}
