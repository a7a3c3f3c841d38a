using System.Collections.Generic;

namespace Dravidor.Core.Settings
{
    /// <summary>A settings group: its nodes are values or further groups.</summary>
    public interface IPresentableNode
    {
        IEnumerable<IBoundSettingNode> EnumerateItems();
    }

    /// <summary>
    /// A container of settings that can be stored in a settings tree and read back from it.
    /// </summary>
    public abstract class BoundSettingContainerBase : IPresentableNode
    {
        public abstract IEnumerable<IBoundSettingNode> EnumerateItems();

        /// <summary>The name the container is shown under.</summary>
        public virtual string Name => GetType().Name;
    }

    /// <summary>A settings container that wraps an object of the program.</summary>
    public interface ISettingsWrapper
    {
    }

    /// <summary>Lets a wrapped settings object know that values were read into it.</summary>
    public interface INotifyImportCompleted
    {
        void OnImportCompleted();
    }

    /// <summary>
    /// Marks a class whose fields form a page of settings: the page's path in the settings tree, how
    /// many levels of nested groups below it become sub-pages of their own, and the category that
    /// its settings are shown under on that page.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Field | System.AttributeTargets.Property)]
    public class ObservableSettingsPageAttribute : System.Attribute
    {
        public string PagePath { get; }
        public int RemainingSubpageLevel { get; }
        public string CategoryName { get; set; }
        /// <summary>PagePath is below the enclosing page's path rather than a full path.</summary>
        public bool PathIsRelative { get; set; }

        public ObservableSettingsPageAttribute(string pagePath, int remainingSubpageLevel)
        {
            PagePath = pagePath;
            RemainingSubpageLevel = remainingSubpageLevel;
        }
    }

    /// <summary>A registry of enum colours whose colours change with the theme; Generation counts the changes.</summary>
    public interface IThemeUpdateCounter : IColorRegistry
    {
        int Generation { get; }
    }

    [System.Flags]
    public enum ColorizationStyleRegistrationOptions
    {
        None = 0,
        /// <summary>The enum value 0 gets no colour entry.</summary>
        HideUndefinedValue = 1,
        /// <summary>A second registration of the same enum returns the first one.</summary>
        AllowDuplicate = 2,
    }

    public interface IColorRegistry
    {
        void RegisterEnum<T1>(string name, ColorizationStyleRegistrationOptions options) where T1 : System.Enum;
    }
}

namespace Dravidor.Core.Settings
{
    /// <summary>Names the settings folder that a settings class is stored under.</summary>
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class SettingsCategoryAttribute : System.Attribute
    {
        public SettingsCategoryAttribute(string name) => Name = name;

        public string Name { get; }

        public static string GetName(System.Type type)
            => (System.Attribute.GetCustomAttribute(type, typeof(SettingsCategoryAttribute), true) as SettingsCategoryAttribute)?.Name;
    }
}
