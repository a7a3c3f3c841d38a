namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>
    /// They must be in the following order
    /// </summary>
    public enum PortableDirection
    {
        /// <summary>
        /// Code may depend on this order, so inserting or reordering members changes the stored
        /// values that depend on it.
        /// </summary>
        Top, Bottom, Left, Right
    }
}
