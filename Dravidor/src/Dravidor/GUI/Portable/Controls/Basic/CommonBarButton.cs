namespace Dravidor.GUI.Portable.Controls.Basic
{
    /// <summary>
    /// Specifies common button types for use in bottom button bars.
    /// </summary>
    /// <remarks>This enumeration is typically used to identify standard button actions in dialog boxes or
    /// similar UI components. The combination of OK, Cancel, and Apply represents a standard set of buttons for
    /// confirming, dismissing, or applying changes in a dialog.</remarks>
    public enum CommonBarButton
    {
        None,
        OK,
        Cancel,
        /// <summary>
        /// This is set to 4 and not left to default to 3, which would collide with OKCancel.
        /// </summary>
        Apply = 4,
        /// <summary>
        /// OK is 1 and Cancel is 2, so this is 3; Apply is set to 4 so that it can be combined as a
        /// separate bit.
        /// </summary>
        OKCancel = OK | Cancel,
        /// <summary>
        /// 1 | 2 | 4 gives 7, which means all three buttons.
        /// </summary>
        OKCancelApply = OK | Cancel | Apply,
    }
}
