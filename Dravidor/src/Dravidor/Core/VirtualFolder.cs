using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.Core
{
    /// <summary>
    /// A folder of a virtual tree: it holds named elements, which may be folders themselves.
    /// Paths are names joined with '/' or '\'; registering an element under a path creates the
    /// missing folders on the way.
    /// </summary>
    public class VirtualFolder : VirtualPathElement
    {
        public enum ElementReplacementPolicy
        {
            /// <summary>An element already standing under the name is an error.</summary>
            Throw,
            /// <summary>The new element takes the place of the old one.</summary>
            ReplaceExistingRecursively,
            /// <summary>Both stand side by side under the same name.</summary>
            AddMultipleElementsToTheSameLevel,
        }

        readonly List<KeyValuePair<string, object>> _children = new List<KeyValuePair<string, object>>();

        public VirtualFolder(string name) : base(name)
        {
        }

        public IEnumerable<object> DirectChildren => _children.Select(c => c.Value);

        /// <summary>The children with the names they stand under.</summary>
        public IEnumerable<KeyValuePair<string, object>> NamedChildren => _children;

        public object FindChild(string name) => _children.FirstOrDefault(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

        /// <summary>Every element below the folder, each folder before its contents.</summary>
        public IEnumerable<object> AllChildrenRecursively => DirectChildren.SelectMany(c => c is VirtualFolder sub ? new[] { c }.Concat(sub.AllChildrenRecursively) : new[] { c });

        /// <summary>The element under the name, or null.</summary>
        public VirtualPathElement TryGetElement(string name) => FindChild(name) as VirtualPathElement;

        /// <summary>The subfolder under the name, created when missing.</summary>
        public VirtualFolder ProvideSubfolder(string name)
        {
            if (FindChild(name) is VirtualFolder sub)
                return sub;
            sub = new VirtualFolder(name);
            RegisterElementRecursively(new[] { name }, sub, ElementReplacementPolicy.ReplaceExistingRecursively);
            return sub;
        }

        protected void DoAddChild(string name, object child)
        {
            _children.Add(new KeyValuePair<string, object>(name, child));
            if (child is VirtualPathElement el)
                el.Parent = this;
        }

        protected bool RemoveChild(string name, object child)
        {
            int idx = _children.FindIndex(c => c.Key == name && ReferenceEquals(c.Value, child));
            if (idx < 0)
                return false;
            _children.RemoveAt(idx);
            if (child is VirtualPathElement el && el.Parent == this)
                el.Parent = null;
            return true;
        }

        /// <summary>Takes a child out of the folder.</summary>
        public bool Detach(string name, object child) => RemoveChild(name, child);

        protected virtual VirtualFolder CreateSubfolder(string name) => new VirtualFolder(name);

        static string[] SplitPath(string path) => (path ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

        public void RegisterElementRecursively(string path, object element, ElementReplacementPolicy policy)
            => RegisterElementRecursively(SplitPath(path), element, policy);

        public void RegisterElementRecursively<T>(string path, T element) where T : class
            => RegisterElementRecursively(SplitPath(path), element, ElementReplacementPolicy.ReplaceExistingRecursively);

        /// <summary>
        /// Puts <paramref name="element"/> under the last name of <paramref name="path"/>, creating
        /// the folders named before it. An empty path has nowhere to put it.
        /// </summary>
        public void RegisterElementRecursively(string[] path, object element, ElementReplacementPolicy policy)
        {
            if (path == null || path.Length == 0)
                throw new ArgumentException("The path of a virtual tree element is empty");
            VirtualFolder folder = this;
            for (int i = 0; i < path.Length - 1; i++)
            {
                var next = folder.FindChild(path[i]);
                if (next is not VirtualFolder sub)
                {
                    if (next != null)
                        throw new InvalidOperationException($"'{path[i]}' is not a folder");
                    sub = folder.CreateSubfolder(path[i]);
                    folder.DoAddChild(path[i], sub);
                }
                folder = sub;
            }

            string name = path[path.Length - 1];
            var existing = folder.FindChild(name);
            if (existing != null)
            {
                switch (policy)
                {
                    case ElementReplacementPolicy.Throw:
                        throw new InvalidOperationException($"'{string.Join("/", path)}' is already registered");
                    case ElementReplacementPolicy.ReplaceExistingRecursively:
                        folder.RemoveChild(folder._children.First(c => ReferenceEquals(c.Value, existing)).Key, existing);
                        break;
                }
            }
            if (element is VirtualPathElement el && el.NameOnly == null)
                el.NameOnly = name;
            folder.DoAddChild(name, element);
        }

        /// <summary>
        /// The deepest element of type <typeparamref name="T"/> on <paramref name="path"/>, with
        /// the length of the path that it stands for (the whole length for an exact match).
        /// </summary>
        public T LookupOutermostElementForPath<T>(string path, out int matchedLength) where T : class
        {
            path ??= "";
            T found = this as T;
            matchedLength = 0;
            VirtualFolder folder = this;
            int pos = 0;
            while (folder != null && pos < path.Length)
            {
                int end = path.IndexOfAny(new[] { '/', '\\' }, pos);
                if (end < 0)
                    end = path.Length;
                var child = folder.FindChild(path.Substring(pos, end - pos));
                if (child == null)
                    break;
                if (child is T t)
                {
                    found = t;
                    matchedLength = end;
                }
                folder = child as VirtualFolder;
                pos = end + 1;
            }
            return found;
        }
    }
}
