using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Dravidor.Core.Settings
{
    /// <summary>
    /// Keeps settings containers in a virtual folder tree and moves their values to and from
    /// settings files (VirtualFileTree): a container registered under a path is stored under the
    /// same path in the file, a group as a subfolder and a value as an entry.
    /// </summary>
    public class VirtualTreeHelpers
    {
        readonly VirtualFolder _settingsRoot = new VirtualFolder(null);
        readonly BindingContext _context = new BindingContext(new LogicalFormatter());
        int _themeVersion;

        /// <summary>Turns setting values to text and back; subclasses add formats for more types.</summary>
        public class LogicalFormatter
        {
            static Type ValueType(IBoundSettingNode node)
                => node?.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(SettingValueBase<>))?.GetGenericArguments()[0];

            public virtual string NodeValueToString(IBoundSettingNode node)
            {
                var type = ValueType(node);
                if (type == null)
                    return null;
                var value = node.GetType().GetInterfaceMap(typeof(SettingValueBase<>).MakeGenericType(type)).TargetMethods
                    .First(m => m.Name.EndsWith("get_Value")).Invoke(node, null);
                return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
            }

            /// <summary>Sets the node from its text; text that does not parse as the node's type leaves it unchanged.</summary>
            public virtual void TrySetNodeValue(IBoundSettingNode node, string value)
            {
                var type = ValueType(node);
                if (type == null)
                    return;
                object parsed;
                try
                {
                    if (type == typeof(string))
                        parsed = value;
                    else if (type.IsEnum)
                        parsed = Enum.Parse(type, value, true);
                    else
                        parsed = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException)
                {
                    return;
                }
                node.GetType().GetInterfaceMap(typeof(SettingValueBase<>).MakeGenericType(type)).TargetMethods
                    .First(m => m.Name.EndsWith("set_Value")).Invoke(node, new[] { parsed });
            }
        }

        /// <summary>What a binding between containers and a file uses: the formatter of the values.</summary>
        public class BindingContext
        {
            public BindingContext(LogicalFormatter formatter) => Formatter = formatter;

            public LogicalFormatter Formatter { get; internal set; }
        }

        /// <summary>Copies values between the containers of a folder tree and a settings file.</summary>
        public class TreeBinder
        {
            /// <summary>Stores the values of the containers under <paramref name="modelFolder"/> into <paramref name="fileFolder"/>.</summary>
            public void CopyToFolder(VirtualFolder fileFolder, VirtualFolder modelFolder, VirtualFolder parent, BindingContext context)
            {
                foreach (var child in modelFolder.NamedChildren)
                {
                    if (child.Value is VirtualFolder sub)
                        CopyToFolder(ProvideFolder(fileFolder, child.Key), sub, modelFolder, context);
                    else if (child.Value is IPresentableNode container)
                        ExportNodes(ProvideFolder(fileFolder, child.Key), container, context);
                }
            }

            static VirtualFolder ProvideFolder(VirtualFolder folder, string name)
            {
                if (folder.FindChild(name) is VirtualFolder existing)
                    return existing;
                folder.RegisterElementRecursively(new[] { name }, new VirtualFolder(name), VirtualFolder.ElementReplacementPolicy.ReplaceExistingRecursively);
                return (VirtualFolder)folder.FindChild(name);
            }

            static void ExportNodes(VirtualFolder fileFolder, IPresentableNode group, BindingContext context)
            {
                foreach (var node in group.EnumerateItems())
                {
                    if (node == null || node.Name == null)
                        continue;
                    if (node is ISettingValue || !(node is IPresentableNode))
                    {
                        var text = context.Formatter.NodeValueToString(node);
                        if (text != null)
                            fileFolder.RegisterElementRecursively(new[] { node.Name }, new VirtualFileTree.Entry(node.Name, text), VirtualFolder.ElementReplacementPolicy.ReplaceExistingRecursively);
                    }
                    else
                        ExportNodes(ProvideFolder(fileFolder, node.Name), (IPresentableNode)node, context);
                }
            }

            /// <summary>Reads the values stored in <paramref name="fileFolder"/> into the nodes of <paramref name="container"/>.</summary>
            public void PopulateNodeFromModel(VirtualFileTree tree, IPresentableNode container, VirtualFolder fileFolder, VirtualFileTree.TreeChangeHandler handler, BindingContext context)
            {
                foreach (var node in container.EnumerateItems())
                {
                    if (node == null || node.Name == null)
                        continue;
                    var stored = fileFolder.FindChild(node.Name);
                    if (stored is VirtualFileTree.Entry entry)
                        handler.Apply(node, entry, context);
                    else if (stored is VirtualFolder sub && node is IPresentableNode group)
                        PopulateNodeFromModel(tree, group, sub, handler, context);
                }
                (container as INotifyImportCompleted)?.OnImportCompleted();
            }

            /// <summary>Reads a settings file into every container registered under <paramref name="modelFolder"/>.</summary>
            public void BindToFolder(VirtualFileTree tree, VirtualFolder modelFolder, VirtualFolder fileFolder, VirtualFileTree.TreeChangeHandler handler, BindingContext context)
            {
                foreach (var child in modelFolder.NamedChildren)
                {
                    var stored = fileFolder.FindChild(child.Key) as VirtualFolder;
                    if (stored == null)
                        continue;
                    if (child.Value is VirtualFolder sub)
                        BindToFolder(tree, sub, stored, handler, context);
                    else if (child.Value is IPresentableNode container)
                        PopulateNodeFromModel(tree, container, stored, handler, context);
                }
            }
        }

        public static readonly TreeBinder Instance = new TreeBinder();

        /// <summary>A context with the plain formatter, for containers outside a settings root.</summary>
        public static BindingContext GetCurrentContext() => new BindingContext(new LogicalFormatter());

        protected void AddLogicalFormatter(LogicalFormatter formatter) => _context.Formatter = formatter;

        /// <summary>The formatter the values of the registered settings are read and written with.</summary>
        public LogicalFormatter Formatter => _context.Formatter;

        public void RegisterSettingsFolder(string path, BoundSettingContainerBase container)
            => _settingsRoot.RegisterElementRecursively(path, container, VirtualFolder.ElementReplacementPolicy.ReplaceExistingRecursively);

        /// <summary>Registers settings that are kept apart per platform, under "Platforms/<paramref name="name"/>".</summary>
        public void AddPlatformSettings(string name, BoundSettingContainerBase container)
            => RegisterSettingsFolder("Platforms/" + name, container);

        /// <summary>Presents a settings object as a container; the plain wrapper takes its simple fields and properties.</summary>
        protected virtual ReflectedSettingChunkWrapper WrapChunk<T1>(T1 chunk) where T1 : class => new PlainWrapper(chunk);

        sealed class PlainWrapper : ReflectedSettingChunkWrapper
        {
            public PlainWrapper(object o) : base(o, null, default, null)
            {
            }
        }

        protected virtual T1 CreateValue<T1>() where T1 : class, new() => new T1();

        readonly Dictionary<string, object> _chunks = new Dictionary<string, object>();

        /// <summary>
        /// Registers a settings object (a new one when <paramref name="value"/> is null) under
        /// <paramref name="name"/>; asking again for the same name without a value gives the registered one.
        /// </summary>
        protected ObservedValueNode<T1> DoProvideReflectableChunk<T1>(string name, T1 value) where T1 : class, new()
        {
            if (value == null && _chunks.GetValueOrDefault(name) is ObservedValueNode<T1> existing)
                return existing;
            var obj = value ?? CreateValue<T1>();
            var wrapper = WrapChunk(obj);
            RegisterSettingsFolder(name, wrapper);
            var node = new ObservedValueNode<T1>(name, obj, wrapper);
            _chunks[name] = node;
            return node;
        }

        /// <summary>The settings object of type <typeparamref name="T1"/>, registered under the name its <see cref="SettingsCategoryAttribute"/> gives (else the type name).</summary>
        public T1 GetThemeChunk<T1>() where T1 : class, new()
        {
            var name = SettingsCategoryAttribute.GetName(typeof(T1)) ?? typeof(T1).Name;
            return DoProvideReflectableChunk<T1>(name, null).Value;
        }

        /// <summary>Raised after a settings file was read into the registered containers.</summary>
        public event Action ThemeApplied;

        /// <summary>Counts the settings files applied, so that what was computed from the settings can tell it is stale.</summary>
        public int GetCurrentThemeVersion() => _themeVersion;

        /// <summary>Reads a settings file into all registered containers.</summary>
        public void ApplyTree(VirtualFileTree tree)
        {
            Instance.BindToFolder(tree, _settingsRoot, tree.GetRoot(), new VirtualFileTree.TreeChangeHandler(tree), _context);
            _themeVersion++;
            ThemeApplied?.Invoke();
        }

        /// <summary>
        /// Reads settings given as XML into the registered containers: below <paramref name="node"/>,
        /// an element with child elements is a folder and one without is a value (its text), each
        /// named by its "name" attribute, or by its tag when it has none.
        /// </summary>
        public void LoadFromNode(XmlElement node)
        {
            var tree = new VirtualFileTree(true);
            AddXmlValues(tree, node, new List<string>());
            ApplyTree(tree);
        }

        static void AddXmlValues(VirtualFileTree tree, XmlElement folder, List<string> path)
        {
            foreach (var element in folder.ChildNodes.OfType<XmlElement>())
            {
                path.Add(element.HasAttribute("name") ? element.GetAttribute("name") : element.Name);
                if (element.ChildNodes.OfType<XmlElement>().Any())
                    AddXmlValues(tree, element, path);
                else
                    tree.SetValue(path.ToArray(), element.InnerText);
                path.RemoveAt(path.Count - 1);
            }
        }

        /// <summary>A settings file holding the values of all registered containers.</summary>
        public VirtualFileTree BuildTree()
        {
            var tree = new VirtualFileTree(false);
            Instance.CopyToFolder(tree.GetRoot(), _settingsRoot, null, _context);
            tree.PruneEmptyFolders();
            return tree;
        }
    }
}
