using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravidor.Core.Settings;

namespace Dravidor.Core
{
    /// <summary>
    /// A settings file as a tree: folders, and named entries holding text values. On disk each
    /// entry is a line "folder/subfolder/name = value"; lines starting with '#' are comments.
    /// </summary>
    public class VirtualFileTree
    {
        readonly VirtualFolder _root = new VirtualFolder(null);

        public VirtualFileTree(bool isReadOnly)
        {
            IsReadOnly = isReadOnly;
        }

        public bool IsReadOnly { get; }

        /// <summary>An entry of the tree: a name and its value as text.</summary>
        public class Entry : VirtualPathElement
        {
            public Entry(string name, string value) : base(name)
            {
                Value = value;
            }

            public string Value { get; set; }
        }

        public VirtualFolder GetRoot() => _root;

        public void SetValue(string[] path, string value)
            => _root.RegisterElementRecursively(path, new Entry(path[path.Length - 1], value), VirtualFolder.ElementReplacementPolicy.ReplaceExistingRecursively);

        /// <summary>Every entry with its path from the root.</summary>
        public IEnumerable<KeyValuePair<string[], Entry>> EnumerateEntries() => EnumerateEntries(_root, Array.Empty<string>());

        static IEnumerable<KeyValuePair<string[], Entry>> EnumerateEntries(VirtualFolder folder, string[] prefix)
        {
            foreach (var child in folder.NamedChildren)
            {
                var path = prefix.Append(child.Key).ToArray();
                if (child.Value is Entry e)
                    yield return new KeyValuePair<string[], Entry>(path, e);
                else if (child.Value is VirtualFolder f)
                    foreach (var inner in EnumerateEntries(f, path))
                        yield return inner;
            }
        }

        /// <summary>Reads a settings file.</summary>
        public static VirtualFileTree LoadFromFile(string fileName, bool isReadOnly)
        {
            var tree = new VirtualFileTree(isReadOnly);
            foreach (var line in File.ReadAllLines(fileName))
            {
                var text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#"))
                    continue;
                int idx = text.IndexOf('=');
                if (idx <= 0)
                    continue;
                var path = text.Substring(0, idx).Trim().Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (path.Length > 0)
                    tree.SetValue(path, text.Substring(idx + 1).Trim());
            }
            return tree;
        }

        /// <summary>Copies every entry of this tree into <paramref name="target"/>, replacing the values it had.</summary>
        public void CopyTo(VirtualFileTree target)
        {
            foreach (var e in EnumerateEntries())
                target.SetValue(e.Key, e.Value.Value);
        }

        /// <summary>Drops the folders that hold no entry, once a tree has been built.</summary>
        public void PruneEmptyFolders() => Prune(_root);

        static bool Prune(VirtualFolder folder)
        {
            bool any = false;
            foreach (var child in folder.NamedChildren.ToArray())
            {
                if (child.Value is VirtualFolder f && !Prune(f))
                    folder.Detach(child.Key, f);
                else
                    any = true;
            }
            return any;
        }

        /// <summary>
        /// Reads the values of a tree into settings nodes, each parsed by the formatter of the
        /// binding context.
        /// </summary>
        public class TreeChangeHandler
        {
            public TreeChangeHandler(VirtualFileTree tree)
            {
                Tree = tree;
            }

            public VirtualFileTree Tree { get; }

            public void Apply(IBoundSettingNode node, Entry entry, VirtualTreeHelpers.BindingContext context)
                => context.Formatter.TrySetNodeValue(node, entry.Value);
        }
    }
}
