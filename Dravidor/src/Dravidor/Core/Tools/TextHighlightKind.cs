namespace Dravidor.Core.Tools
{
    /// <summary>
    /// The role of a piece of coloured text in a list or a label.
    /// </summary>
    public enum TextHighlightKind
    {
        Normal,
        RegularText = Normal,
        Match,
        Query,
        Name,
    }
}
