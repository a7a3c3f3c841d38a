
/*
 * Holds symbol search preferences; jumping to the best result is enabled by default.
 */
namespace GardaTec.Search
{
    [PreferencePage("Editor/Find Symbol")]
    public class SymbolResultsToolWindowPreferences
    {
        public ResultSortMode SortMode;
        public bool ShowQuotesInsteadOfSymbolNames;
        public bool GoToBestResult = true;
    }
}
