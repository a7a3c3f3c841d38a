partial class DocumentSearchModel
{
    /// <summary>
    /// Pairs each overlay command's ReverseLookupTag with the tooltip that shows its key.
    /// </summary>
    enum SearchTooltipKind
    {
        CaseSensitive2 = 0,
        WordBoundary2 = 1,
        UseRegex2 = 2,
        FindAll = 3,
        ToggleSearchReplace2 = 4,
    }
}
