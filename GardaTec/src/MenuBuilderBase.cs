/*
 * Keeps a list of WPF controls in step with an ordered list of menu elements. Controls whose
 * DataContext already is the element are reused, created ones are inserted and the rest are
 * removed, recursing into child menus. Subclasses decide how items are created and what gets
 * synced, and each Changed event from the source menu triggers a resync.
 */
using System.Collections.Generic;
using Dravidor.Core.Tools;

public abstract class MenuBuilderBase
{
    protected readonly ToolbarMenu source;
    protected readonly IconStore _Icons;
    protected abstract void SyncItems();
    protected abstract object CreateItem(IMenuElement item, bool v);

    private Dictionary<string, System.Windows.Media.ImageSource> _Images = new Dictionary<string, System.Windows.Media.ImageSource>();

    public MenuBuilderBase(ToolbarMenu Wrapped, IconStore SharedIcons)
    {
        source = Wrapped;
        _Icons = SharedIcons;
        source.Changed += new System.EventHandler(OnContentChanged);
    }
    protected virtual object GetItemNode(object o) => (o as System.Windows.Controls.Control)?.DataContext;

    /// <summary>
    /// Both lists must be in ascending SortingKey order. For example, old A(1), B(2), C(3) against
    /// new A(1), C(3): A matches, B is removed because 2 is below 3, and C matches.
    /// </summary>
    protected void SyncChildren(IEnumerable<IMenuElement> newItems, System.Collections.IList oldItems, bool bum)
    {
        int i = 0;
        foreach (var ni in newItems)
        {
            while (i < oldItems.Count)
            {
                var curr = GetItemNode(oldItems[i]) as IMenuElement;
                // A control with no element behind it stops the removal and is dropped as a
                // trailing item later.
                if (curr == null || curr.SortingKey >= ni.SortingKey)
                    break;
                oldItems.RemoveAt(i);
            }

            if (i >= oldItems.Count || GetItemNode(oldItems[i]) != ni)
            {
                var newItem = CreateItem(ni, bum);
                // A null from CreateItem skips this element and its children without advancing the
                // position.
                if (newItem == null)
                    continue;
                if (i < oldItems.Count)
                    oldItems.Insert(i, newItem);
                else
                    oldItems.Add(newItem);
            }
            var subItems = ni.Children;
            if (subItems != null)
                SyncChildren(subItems, GetChildItems(oldItems[i]), bum);
            i++;
        }

        while (i < oldItems.Count)
            oldItems.RemoveAt(i);
    }

    protected virtual System.Collections.IList GetChildItems(object q) => ((System.Windows.Controls.MenuItem)q).Items;

    /// <summary>
    /// Icons are cached by name; a null or empty name returns null without a lookup.
    /// </summary>
    public System.Windows.Media.ImageSource GetIcon(string name) => string.IsNullOrEmpty(name) ? null : _Images.GetOrInsert(name, n => _Icons?.GetOrLoadBitmap(n)?.Frozen);

    protected object CreateIconElement(string name)
    {
        var icon = GetIcon(name);
        if (icon != null)
            return new System.Windows.Controls.Image { Source = icon, Width = 16, Height = 16 };
        return null;
    }

    void OnContentChanged(object sender, System.EventArgs e)
    {
        SyncItems();
    }
}
