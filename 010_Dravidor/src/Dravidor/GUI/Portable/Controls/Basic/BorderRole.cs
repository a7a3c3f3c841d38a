namespace Dravidor.GUI.Portable.Controls.Basic
{
    /// <summary>
    /// Reflects the typical use cases for borders.
    /// </summary>
    public enum BorderRole
    {
        /// <summary>
        /// None means the border plays no special role.
        /// </summary>
        None,
        BottomBar,
        HighlightableElement,
        IndentedContents,
        SideBar,
        ThemedOverlay,
    }
}
