namespace Dravidor.GUI.Portable.Controls.Specialized
{
    /// <summary>
    /// Interface to interact with the CategoryBasedFilterControl in the skin.
    /// </summary>
    public interface ICategoryBasedFilterCollection
    {
        ICategoryBasedFilter[] Filters { get; }
        string Summary { get; }
        ICategoryBasedFilterCommand[] GlobalCommands { get; }
    }

    /// <summary>
    /// Interface to interact with the Filter header items in the skin.
    /// </summary>
    public interface ICategoryBasedFilter
    {
        string Name { get; }

        /// <summary>
        /// This can have a non-binary value, so the filter effectively acquires three states: enabled, disabled, inherited.
        /// </summary>
        bool? IsEnabled { get; set; }
        object Icon { get; }

        int Indent { get; }

        /// <summary>
        /// notifyParent lets the change also go up to the parent filter.
        /// </summary>
        void SetEnabled(bool value, bool notifyParent = false);
    }
}
