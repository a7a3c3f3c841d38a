namespace Dravidor.GUI.Portable.Controls.Basic
{
    /// <summary>
    /// Specifies the action to perform when a user triggers an event on a split button control.
    /// </summary>
    /// <remarks>This enumeration is typically used to customize the behavior of split button controls in
    /// user interfaces. Use this to determine whether a click should have no effect, show a popup, or toggle a boolean
    /// property, depending on the desired user experience.</remarks>
    public enum SplitButtonAction
    {
        /// <summary>
        /// No action at all, similar to setting OverrideDefaultOnClickBehavior = true on the events
        /// </summary>
        None,
        
        /// <summary>
        /// Show the popup
        /// </summary>
        ShowPopup,
        
        /// <summary>
        /// Flip the CheckedFlag property
        /// </summary>
        ToggleChecked,
    }
}
