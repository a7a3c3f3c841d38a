namespace Dravidor.Core.Trees.Presentable
{
    /// <summary>
    /// A tree node that the settings tree shows with its name coloured where it matches the
    /// search text; templates bind its HighlightBlocks and Name by reflection.
    /// </summary>
    public interface IPresentableTreeNodeWithHighlightBlocks
    {
    }
}
