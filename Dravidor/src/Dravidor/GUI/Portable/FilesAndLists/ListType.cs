namespace Dravidor.GUI.Portable.FilesAndLists
{
    /// <summary>
    /// Represents the possible table cell types (applicable to text keys)
    /// This enum refers to the type of the cell value, as in all cases the cell type is 'string'.
    /// </summary>
    public enum ListType
    {
        /// <summary>
        /// Plain string.
        /// </summary>
        String,

        /// <summary>
        /// Variable reference of a pre-existing list (same as 'Variable' in the Project Browser mock-up).
        /// </summary>
        Variable,

        /// <summary>
        /// Path to a single file, as per #autopath syntax.
        /// </summary>
        File,

        /// <summary>
        /// Path to a single folder, as per #autopath syntax.
        /// </summary>
        Folder,

        /// <summary>
        /// Path to a single folder, as per #autopath syntax + a relative/absolute flag ('Root' column in the mock-up).
        /// </summary>
        FolderWithRelFlag,

        /// <summary>
        /// String with an additional CSV flag (e.g. to specify whether a CLI parameters is the last one).
        /// </summary>
        StringWithFlag,

        /// <summary>
        /// String with an additional flag that specifies whether the value should be prefixed with '-'.
        /// </summary>
        StringWithOptionalMinus,

        /// <summary>
        /// Custom editor with the underlying cell value to be used for substitution (e.g. symbol-address maps).
        /// </summary>
        Custom,
    }
}
