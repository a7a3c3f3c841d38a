namespace Dravidor.GUI.Portable.Controls.Basic
{
    /// <summary>
    /// Glyphs that are drawn by code rather than loaded from images.
    /// </summary>
    public enum ComputedGlyphType
    {
        /// <summary>
        /// These glyphs are drawn in code rather than loaded from images.
        /// </summary>
        HollowLeftArrow,
        DownTriangle,
        RightTriangle,
        Plus,
        Close,
        /// <summary>Three horizontal bars (a menu or a collapsed panel).</summary>
        Hamburger,
    }
}
