namespace Dravidor.Core.Settings
{
    /// <summary>
    /// Where the icons of an icon enum come from besides the theme: a tree file with their keys
    /// (TreeFile) and the prefix (KeyPrefix) that replaces a leading '@' in a key.
    /// </summary>
    public struct IconSourceInfo
    {
        public string TreeFile;
        public string KeyPrefix;

        /// <summary>True when there is such a source.</summary>
        public bool HasSource() => !string.IsNullOrEmpty(TreeFile);
    }

    /// <summary>The loader named by an IconEnumAttribute: it tells where the icons come from.</summary>
    public abstract class IconSourceFactory
    {
        public abstract IconSourceInfo GetSourceInfo();
    }

    /// <summary>A set of icons for the values of an enum.</summary>
    public interface IIconEnumSource
    {
        bool HasNoExternalSource();
    }
}
