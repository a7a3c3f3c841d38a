namespace Dravidor.GUI.Portable.AttachedProperties
{
    /// <summary>
    /// Specifies the focus behavior for UI elements in scenarios like dialog boxes.
    /// </summary>
    /// <remarks>This enumeration is used to define how focus should be managed for UI elements, such as when
    /// initiating an action or handling focus in forms or menus. It can be used to direct focus behavior,
    /// including selecting all content when focus is given, or to trigger specific actions based on focus.</remarks>
    public enum AdvancedFocusRole
    {
        /// <summary>
        /// Not specified (usually in scenarios like dialogue boxes)
        /// </summary>
        None,
        
        /// <summary>
        /// When the first button initiates the action
        /// </summary>
        FocusTarget,
        
        /// <summary>
        /// When the operation is triggered when the target has focus
        /// </summary>
        FocusInitiator,
        
        /// <summary>
        /// FocusTarget + select all when focus is given
        /// </summary>
        FocusTargetWithSelectAll,
    }
}
