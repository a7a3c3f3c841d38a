/*
 * Keeps a map from slash-separated command ids to key bindings, each a primary key with an
 * optional secondary, and converts it to and from a settings tree. Load reads every setting
 * entry's "primary | secondary" text, and ToFolder writes bindings back in that same form.
 * TryGetKeys and Set turn dots in an id into slashes, so a dotted id finds the entry Load stored
 * under a settings path. Clone copies the dictionary, so adding or replacing entries in the copy
 * leaves the original untouched.
 */
using System;
using System.Linq;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem;

public class CommandMap
{
        const char KeySeparator = '|';
        private System.Collections.Generic.Dictionary<string, KeyBinding> bindings = new System.Collections.Generic.Dictionary<string, KeyBinding>();

        public CommandMap()
        {
        }

        public CommandMap Clone()
        {
            return new CommandMap()
            {
                bindings = new System.Collections.Generic.Dictionary<string, KeyBinding>(bindings)
            };
        }

        public bool TryGetKeys(string id, out KeyBinding keys)
        {
            if (id == null)
            {
                keys = default;
                return false;
            }

            // An id such as "Edit.Copy" is looked up as "Edit/Copy".
            return bindings.TryGetValue(id?.Replace('.', '/'), out keys);
        }

        public void Load(SettingsTree settings)
        {
            foreach (var t in settings.GetRoot().AllChildrenRecursively)
            {
                var entry = t as SettingsTree.SettingEntry;
                if (entry != null)
                {
                    // Stored as "primary | secondary". A secondary that fails HasKey is dropped, and
                    // the binding keeps only the primary.
                    var parts = entry.GetValue().Split('|').Select(x => x.Trim()).ToArray();
                    // Split always yields at least one part, so parts[0] exists even without a
                    // separator. The primary is kept whether or not it has a key.
                    var pr = ICommandArgs.Parse(parts[0]);
                    var str = new KeyBinding()
                    {
                        Primary = pr
                    };

                    if (parts.Length > 1)
                    {
                        var pr2 = ICommandArgs.Parse(parts[1]);
                        if (pr2.HasKey())
                            str.Secondary = pr2;
                    }

                    // A later entry with the same path overwrites an earlier one.
                    bindings[SettingsPathHelper.GetPath(t, '/')] = str;
                }
            }
        }

        /// <summary>
        /// Entries are not deleted but set to an empty binding, so TryGetKeys still returns true
        /// for them, with null Primary and Secondary.
        /// </summary>
        public void Remove(SettingsTree settings)
        {
            foreach (var t in settings.GetRoot().AllChildrenRecursively)
            {
                if (t is SettingsTree.SettingEntry)
                    bindings[SettingsPathHelper.GetPath(t, '/')] = default;
            }
        }

        public SettingsTree ToFolder()
        {
            var items = new SettingsTree(false);
            foreach (var kvp in bindings)
            {
                var path = kvp.Key.Replace('.', '/');
                // The " | " form matches Load, which trims the spaces around each part.
                if (kvp.Value.Secondary.HasKey())
                items.SetValue(path, $"{kvp.Value.Primary} {KeySeparator} {kvp.Value.Secondary}");
                else
                    items.SetValue(path,kvp.Value.Primary.ToString());
            }

            return items;
        }

        /// <summary>
        /// Replaces any existing binding for the id, so a secondary key it had is lost.
        /// </summary>
        public void Set(string id, ICommandArgs key)
        {
            bindings[id.Replace('.', '/')] = new CommandMap.KeyBinding()
            {
                Primary = key
            };
        }

        public struct KeyBinding
        {
            public ICommandArgs Primary;

            public ICommandArgs Secondary;
        }
}
