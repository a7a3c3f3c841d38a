namespace Dravidor.GUI.Portable.AttachedProperties
{
    /// <summary>
    /// The element must implement this in to have FocusRole working
    /// </summary>
    public interface IElementWithFocusHook
    {
        /// <summary>
        /// Elements must implement this for FocusRole to work.
        /// </summary>
        void FocusProgrammatically();
    }
}
