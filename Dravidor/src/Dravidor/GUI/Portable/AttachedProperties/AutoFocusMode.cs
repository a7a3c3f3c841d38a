namespace Dravidor.GUI.Portable.AttachedProperties
{
    /// <summary>
    /// Specify whether the element should be already focused when the dialog is opened
    /// </summary>
    public enum AutoFocusMode
    {
        /// <summary>
        /// No focus
        /// </summary>
        None,
        
        /// <summary>
        /// Focus when the dialog loads
        /// </summary>
        FocusOnLoad,
        
        /// <summary>
        /// Same as FocusOnLoad, but also select all the text
        /// </summary>
        FocusAndSelectAllOnLoad,

        /// <summary>
        /// Focuses the element each time it becomes visible, for elements that are loaded hidden
        /// and shown later (a filter box in a popup, say).
        /// </summary>
        WhenVisible,

        /// <summary>
        /// Focuses the element the first time it is loaded and shown, and never again.
        /// </summary>
        OnFirstLoad,
    }
}
