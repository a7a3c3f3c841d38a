using System;

namespace Dravidor.Core.Settings
{
    /// <summary>
    /// Marks an enum whose values have icons: the icons are looked up in the folder Path of the
    /// icon settings, shown at ForcedSize pixels, and loaded by CustomLoaderType where one is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class IconEnumAttribute : Attribute
    {
        public IconEnumAttribute(string path, int forcedSize = 0)
        {
            Path = path;
            ForcedSize = forcedSize;
        }

        public string Path { get; }
        public int ForcedSize { get; }
        public Type CustomLoaderType { get; set; }
    }
}
