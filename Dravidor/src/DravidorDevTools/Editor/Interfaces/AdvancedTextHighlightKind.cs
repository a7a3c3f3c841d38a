namespace DravidorDevTools.Editor.Interfaces
{
    /// <summary>
    /// The kinds of highlight the editor paints under text, each with its own theme colour.
    /// </summary>
    public enum AdvancedTextHighlightKind
    {
        None,
        Emphasized,
        SearchResult,
        CodeFindTagger,
        Declaration,
        Definition,
    }
}
