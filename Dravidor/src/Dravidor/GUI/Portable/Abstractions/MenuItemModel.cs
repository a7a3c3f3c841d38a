using System;

namespace Dravidor.GUI.Portable.Abstractions
{
    /// <summary>What a menu item built by AppHost.BuildMenuItems shows and does.</summary>
    public interface MenuItemModel
    {
        string GetHeader();
        bool IsChecked();
        /// <summary>The object whose icon the item shows (an icon enum value), or null.</summary>
        object GetIcon();
        Action GetAction();
    }

    /// <summary>A request for the colours of a theme, by name.</summary>
    public class ThemeRequest
    {
        public ThemeRequest(string name) => Name = name;

        public string Name { get; }
    }
}
