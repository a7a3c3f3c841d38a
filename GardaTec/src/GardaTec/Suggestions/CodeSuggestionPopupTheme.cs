/*
 * Holds the font and maximum height, default 200, for the "Code Suggestions" viewer theme.
 */
using Dravidor.GUI.Portable.Theming;

namespace GardaTec.Suggestions
{
    [ViewerTheme("Code Suggestions")]
    public class CodeSuggestionPopupTheme
    {
        public PortableFontSpecifier Font;
        public int MaxHeight = 200;
    }
}
