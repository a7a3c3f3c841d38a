namespace Dravidor.GUI.Portable.Menus
{
    /// <summary>An entry of a context menu: a caption and an icon, and either child entries or a click action.</summary>
    public abstract class MenuEntry
    {
        public abstract string GetCaption();
        /// <summary>The avares:// address of the icon, or null for none.</summary>
        public abstract string GetIconURL();
        /// <summary>The child entries of a submenu; null for an entry that is clicked.</summary>
        public abstract MenuEntry[] GetItems();
        public abstract void DoClick();
    }

    /// <summary>The entries of a context menu.</summary>
    public interface MenuModel
    {
        MenuEntry[] Items { get; }
    }
}
