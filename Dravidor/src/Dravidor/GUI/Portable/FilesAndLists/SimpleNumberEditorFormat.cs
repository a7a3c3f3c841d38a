namespace Dravidor.GUI.Portable.FilesAndLists
{
    /// <summary>
    /// Represents the formatting options available for simple number editors.
    /// </summary>
    /// <remarks>Use this enumeration to specify how numbers should be displayed or parsed in applications
    /// that support flexible number formatting.</remarks>
    public enum SimpleNumberEditorFormat
    {
        Decimal,
        HexWithPrefix,
        /// <summary>
        /// Suffixed can be combined with SuggestedSuffixesAreMandatory.
        /// </summary>
        Suffixed, //Can be combined with SuggestedSuffixesAreMandatory
    }
}
