namespace Dravidor.GUI.Portable.Converters
{
    /// <summary>
    /// Indicates the mode to use when converting a string value to a visibility state.
    /// </summary>
    /// <remarks>The mode determines how the string is interpreted to produce a visibility result, allowing
    /// for flexible control over UI element visibility based on string content or patterns.</remarks>
    public enum StringToVisibilityConverterMode
    {
        /// <summary>
        /// Turn "" or null into Hidden, anything else to Visible
        /// </summary>
        Normal,
        /// <summary>
        /// Turn "" or null into Visible, anything else to Hidden
        /// </summary>
        Inverted,
        /// <summary>
        /// The string is a list of visibilities like "Hidden;Visible", said visibilities are assigned by index
        /// </summary>
        List,
    }
}
