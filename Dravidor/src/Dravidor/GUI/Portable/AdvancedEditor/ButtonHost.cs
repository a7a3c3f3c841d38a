using Dravidor.GUI.Portable.Menus;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>What an editor bar button belongs to (a bar, a banner).</summary>
    public interface ButtonHost
    {
    }

    /// <summary>A button host whose button opens a context menu of the host's items.</summary>
    public interface ContextMenuSource : ButtonHost, MenuModel
    {
    }
}
