/*
 * Merges two menu arrays, recursing into submenus. Items of the first keep their order, and an
 * item of the second with the same MenuKey is combined with its counterpart into a MergedMenuItem
 * whose children are merged with the settings subfolder for that key. Other items of the second
 * are placed by a settings entry naming an anchor item, otherwise after the last item placed,
 * otherwise at the end. The result follows the order of the list built here.
 */
using System;
using System.Linq;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem;

public static class MenuMerger
{
        public static IMenuElement[] MergeMenus(IMenuElement[] first, IMenuElement[] second, VirtualFolder settings)
        {
            // If either side is null or empty the other array is returned as it is; if both are
            // null the result is an empty array.
            if (first == null || first.Length == 0)
                return second ?? Array.Empty<IMenuElement>();
            if (second == null || second.Length == 0)
                return first ?? Array.Empty<IMenuElement>();

            // Items of the second array without a MenuKey are left out of this lookup and can only
            // be placed, never merged.
            var secondByKey = second.Where(x => x.MenuKey != null).ToOverridingDictionary(x => x.MenuKey);
            var results = new System.Collections.Generic.List<SortedMenuEntry>();
            var intersection = new System.Collections.Generic.HashSet<string>();
            foreach (var x in first)
            {
                string id = x.MenuKey;
                if (id != null && secondByKey.TryGetValue(id, out var y))
                {
                    // With null settings the subfolders are null too, and no placement rules apply
                    // at any depth.
                    var subItems = MergeMenus(x.Children?.ToArray(), y.Children?.ToArray(), settings?.ProvideSubfolder(id));
                    results.Add(new SortedMenuEntry(
                       new MergedMenuItem(x, y, subItems), x.SortingKey));
                    intersection.Add(id);
                }
                else
                    results.Add(new SortedMenuEntry(x, x.SortingKey));
            }

            int lastInsertionIndex = -1;
            foreach (var x in second)
            {
                var id = x.MenuKey;
                if (id != null)
                {
                    if (intersection.Contains(id))
                    {
                        // Already merged into an item of the first array.
                        continue;
                    }

                    // The settings key is the MenuKey with underscores removed, so "File_Open" is
                    // looked up as "FileOpen".
                    var inserter = settings?.TryGetElement(id.Replace("_", "")) as SettingsTree.SettingEntry;
                    if (inserter != null)
                    {
                        var mode = inserter.GetValue();
                        if (mode != null)
                        {
                            // The value is an optional leading "|" for a separator, then an anchor
                            // MenuKey, then '+' for after or '-' for before. For "|Save+" with
                            // "Save" at index 2, a spacer goes to index 3, the item to index 4,
                            // and lastInsertionIndex becomes 5.
                            bool showSeparator = mode.StartsWith("|");
                            var targetName = mode.TrimStart('|');
                            // sepIdx must be above zero, so an empty anchor name is ignored; any
                            // text after the sign is ignored too.
                            int sepIdx = targetName.IndexOfAny(new[] {'+', '-'});
                            if (sepIdx > 0)
                            {
                                var opName = targetName.Substring(0, sepIdx).Trim();
                                bool insertAfter = targetName[sepIdx] == '+';
                                // The anchor may be an item inserted earlier from the second
                                // array; the first match wins.
                                var anchorIdx = results.FindIndex(t => t.Item.MenuKey == opName);
                                if (anchorIdx != -1)
                                {
                                    var targetIdx = insertAfter ? anchorIdx + 1 : anchorIdx;
                                    if (showSeparator)
                                        results.Insert(targetIdx++, new SortedMenuEntry(new SpacerItem(), 0));
                                    results.Insert(targetIdx, new SortedMenuEntry(x, x.SortingKey));
                                    lastInsertionIndex = targetIdx + 1;
                                    continue;
                                }
                            }
                        }
                    }
                }

                // Unplaced items follow the last placed one in their own order, since the index
                // advances after each insertion.
                if (lastInsertionIndex >= 0)
                    results.Insert(lastInsertionIndex++, new SortedMenuEntry(x, x.SortingKey));
                else
                    results.Add(new SortedMenuEntry(x, x.SortingKey));
            }

            return results.ArraySelect(x => x.Item);
        }

        /// <summary>
        /// Combines two matching items: it is visible or enabled if either is, while caption, key,
        /// shortcut, Execute and the sorting key setter use the first. Handlers added to
        /// StateChanged are attached to both items.
        /// </summary>
        class MergedMenuItem : IMenuElement
        {
            private readonly IMenuElement first;
            private readonly IMenuElement second;
            private readonly IMenuElement[] children;

            public MergedMenuItem(IMenuElement first, IMenuElement second, IMenuElement[] children)
            {
                this.first = first;
                this.second = second;
                this.children = children;
            }

            public int SortingKey { get => first.SortingKey; set => first.SortingKey = value; }
            public bool IsVisible => first.IsVisible || second.IsVisible;
            public bool IsEnabled => first.IsEnabled || second.IsEnabled;
            public string MenuKey => first.MenuKey;
            public ICommandArgs Shortcut => first.Shortcut;
            public string Caption => first.Caption;
            public System.Collections.Generic.IEnumerable<IMenuElement> Children => children;

            public void Execute() => first.Execute();

            public event Action StateChanged
            {
                add
                {
                    first.StateChanged += value;
                    second.StateChanged += value;
                }
                remove
                {
                    first.StateChanged -= value;
                    second.StateChanged -= value;
                }
            }
        }

        /// <summary>
        /// A separator inserted for a leading "|": visible, disabled and without a key. Execute
        /// does nothing and StateChanged is never raised here.
        /// </summary>
        class SpacerItem : IMenuElement
        {
            private int sortingKey;

            public int SortingKey { get => sortingKey; set => sortingKey = value; }
            public bool IsVisible => true;
            public bool IsEnabled => false;
            public string MenuKey => null;
            public ICommandArgs Shortcut => default;
            public string Caption => null;
            public string IconName => null;
            public System.Collections.Generic.IEnumerable<IMenuElement> Children => null;
            public event Action StateChanged;

            public void Execute()
            {
            }
        }

        /// <summary>
        /// Pairs a menu item with the sorting key it was added with. Equality compares both the
        /// item, using its default comparer, and the key.
        /// </summary>
        struct SortedMenuEntry : IEquatable<SortedMenuEntry>
        {
            private IMenuElement item;
            private int sortingKey;

            public SortedMenuEntry(IMenuElement item, int sortingKey)
            {
                this.item = item;
                this.sortingKey = sortingKey;
            }

            public IMenuElement Item { readonly get => item; set => item = value; }
            public int SortingKey { readonly get => sortingKey; set => sortingKey = value; }

            readonly public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append("UnsortedMenuItem");
                sb.Append(" { ");
                if (PrintMembers(sb))
                    sb.Append(' ');
                sb.Append('}');
                return sb.ToString();
            }

            readonly private bool PrintMembers(System.Text.StringBuilder builder)
            {
                builder.Append("Node = ");
                builder.Append(Item);
                builder.Append(", SortingKey = ");
                builder.Append(SortingKey.ToString());
                return true;
            }

            public static bool operator !=(SortedMenuEntry left, SortedMenuEntry right)
            {
                return !(left == right);
            }

            public static bool operator ==(SortedMenuEntry left, SortedMenuEntry right)
            {
                return left.Equals(right);
            }

            readonly public override int GetHashCode()
            {
                return System.Collections.Generic.EqualityComparer<IMenuElement>.Default.GetHashCode(item) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(sortingKey);
            }

            readonly public override bool Equals(object obj)
            {
                return obj is SortedMenuEntry && Equals((SortedMenuEntry)obj);
            }

            readonly public bool Equals(SortedMenuEntry other)
            {
                return System.Collections.Generic.EqualityComparer<IMenuElement>.Default.Equals(item, other.item) &&
                       System.Collections.Generic.EqualityComparer<int>.Default.Equals(sortingKey, other.sortingKey);
            }

            readonly public void Deconstruct(out IMenuElement entryItem, out int entrySortingKey)
            {
                entryItem = Item;
                entrySortingKey = SortingKey;
            }
        }
}
