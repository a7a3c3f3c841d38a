namespace Dravidor.GUI.Portable.Controls.Basic
{
    /// <summary>
    /// Defines the layout options for a list box control, specifying how its items are arranged.
    /// </summary>
    /// <remarks>This enumeration provides options for arranging items in a list box, including vertical,
    /// horizontal, and tabular layouts. It is typically used to configure the visual presentation of list-based
    /// controls in applications.</remarks>
    public enum AdvancedListBoxOrientation
    {
        Vertical, Horizontal,
        /// <summary>
        /// Tabular behaves like both orientations at once while handling large item counts better.
        /// </summary>
        Tabular, //Similar to BOTH ORIENTATIONS at once, but with much better performance in respect to the number of items
    }
}
