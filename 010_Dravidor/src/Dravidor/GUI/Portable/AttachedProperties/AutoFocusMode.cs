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
    }
}
