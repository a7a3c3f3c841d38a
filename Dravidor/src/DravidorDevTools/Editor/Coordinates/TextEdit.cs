namespace DravidorDevTools.Editor.Coordinates
{
    /// <summary>
    /// One change to a text: the range it replaces and the text put there.
    /// </summary>
    public class TextEdit
    {
        public readonly SourceRange Range;
        public readonly string NewText;
        public readonly ReplaceMode Mode;

        public TextEdit(SourceRange range, string newText, ReplaceMode mode = ReplaceMode.Normal)
        {
            Range = range;
            NewText = newText ?? "";
            Mode = mode;
        }

        /// <summary>An edit that replaces the whole text with <paramref name="text"/>.</summary>
        public static TextEdit ReplaceAll(string text, ReplaceMode mode) => new TextEdit(SourceRange.EntireDocument, text, mode);
        public static TextEdit ReplaceWholeText(string text, ReplaceMode mode) => ReplaceAll(text, mode);
        public static TextEdit Create(string text, ReplaceMode mode) => ReplaceAll(text, mode);
        public static TextEdit FromText(string text, ReplaceMode mode) => ReplaceAll(text, mode);
        public static TextEdit FromString(string text, ReplaceMode mode) => ReplaceAll(text, mode);

        public override string ToString() => $"{Range} => \"{NewText}\"";
    }
}
