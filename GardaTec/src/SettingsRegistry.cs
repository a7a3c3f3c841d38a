/*
 * Builds a tree of setting categories from path segments and flattens it into a sorted node array
 * for display. Add2 walks a shared root, creating one category per path segment, and stores the
 * item at the last one; GetNodes asks the root to build nodes recursively, turning each category
 * into a CategoryNode that holds its sub-nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevTools.Tools;

public class SettingsRegistry
{
    private const string DefaultCategory = "Other";

    public SettingNode.NodeBase[] GetNodes(bool collapseSingleCategory = false)
    {
        return _Root.BuildNodes(collapseSingleCategory);
    }

    public SettingsCategory GetRoot()
    {
        return _Root;
    }

    public void Add2(SettingNode.SettingItem item, params string[] path)
    {
        // A missing path, an empty path or a single null segment files the item under "Other".
        if (path == null || path.Length == 0 || path.Length == 1 && path[0] == null)
            path = new[] { DefaultCategory };

        var category = _Root;
        // A null segment in a longer path reaches the dictionary as a key and throws
        // ArgumentNullException.
        foreach (var name in path)
            category = category.GetOrAddChild(name);
        category.AddItem(item);
    }

    private readonly SettingsCategory _Root = new SettingsCategory();

    public class SettingsCategory
    {
        public SettingsCategory GetOrAddChild(string name)
        {
            SettingsCategory child;
            if (!_Children.TryGetValue(name, out child))
            {
                child = new SettingsCategory();
                _Children[name] = child;
            }
            return child;
        }

        public void AddItem(SettingNode.SettingItem item)
        {
            _Items.Add(item);
        }

        /// <summary>
        /// Categories come first, then items, each sorted case-insensitively. Collapsing applies
        /// only at the top level: a sole child category with no items is replaced by its contents.
        /// </summary>
        public SettingNode.NodeBase[] BuildNodes(bool collapseSingleCategory = false)
        {
            // The recursive call keeps the flag true, so a chain collapses fully: if every item
            // was added under path "A", "B", the result is just B's items.
            if (collapseSingleCategory && _Children.Count == 1 && _Items.Count == 0)
                return _Children.Values.First().BuildNodes(collapseSingleCategory);

            var result = new List<SettingNode.NodeBase>();
            foreach (var name in _Children.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                var category = new SettingNode.CategoryNode(name);
                ICollection<SettingNode.NodeBase> categoryChildren = category.GetChildren();
                // Inner categories are built with false, so nested headings are never collapsed
                // away.
                foreach (var node in _Children[name].BuildNodes(false))
                    categoryChildren.Add(node);
                result.Add(category);
            }

            foreach (var item in _Items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
                result.Add(item);

            return result.ToArray();
        }

        /// <summary>
        /// Keys use the default case-sensitive comparer, so "Audio" and "audio" become separate
        /// categories even though sorting treats them as equal.
        /// </summary>
        private readonly Dictionary<string, SettingsCategory> _Children = new Dictionary<string, SettingsCategory>();
        private readonly List<SettingNode.SettingItem> _Items = new List<SettingNode.SettingItem>();
    }
}
