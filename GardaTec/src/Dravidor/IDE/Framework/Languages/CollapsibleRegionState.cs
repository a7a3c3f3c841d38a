/*
 * Holds one collapsible region's identifier, start and end line and column, and an optional
 * collapsed flag.
 */
namespace Dravidor.IDE.Framework.Languages
{
    public struct CollapsibleRegionState
    {
        public string ID;
        public int StartLine, StartPos, EndLine, EndPos;
        public bool? IsCollapsed;
        public override string ToString()
        {
            // The start is shown one-based, and a null IsCollapsed prints as empty text.
            return $"({StartLine + 1}, {StartPos + 1}) => {IsCollapsed}";
        }
    }
}
