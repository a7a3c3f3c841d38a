namespace Dravidor.GUI.Portable.SmartTextEditors
{
    /// <summary>
    /// Represents the possible types of setting text suggestions.
    /// </summary>
    /// <remarks>This enumeration defines the categories of suggestions that can be provided for setting
    /// text values, including variables, environment variables, files, and folders. Use these values to specify
    /// the context or source of a suggested setting text value.</remarks>
    public enum SettingTextSuggestionType
    {
        /// <summary>
        /// This separates variables from environment variables and files from folders.
        /// </summary>
        Variable, EnvVariable, File, Folder
    }
}
