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
        /// <summary>
        /// The bar at the bottom of a popup, below its list, that holds the popup's own buttons.
        /// </summary>
        PopupFooter,
    }
}
