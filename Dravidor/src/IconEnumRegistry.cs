using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Dravidor.Core.Settings;
using Dravidor.Core;
using Dravidor.Core.Collections;
using Avalonia.Media;
using Dravidor.Core.Tools;

/// <summary>
/// Manages icons used by the source file colorizer, sorted by the token class.
/// </summary>
public class IconEnumRegistry
{
    /// <summary>
    /// Sentinel value meaning no icon is set. IsEmpty treats it the same as null or empty.
    /// </summary>
    public const string UndefinedValue = "UNDEFINED";

    /// <summary>
    /// Icon settings for one enum token class, indexed by the numeric token value. Members with
    /// value 0 get no entry.
    /// </summary>
    public class IconSet : BoundSettingContainerBase
    {
        readonly Type _Class;
        readonly int _IconSize;

        /// <summary>
        /// True when any entry has an icon.
        /// </summary>
        public bool HasIcons => _Colors.Any(c => c != null && !c.IsEmpty);

        CompactArray<IconEntry> _Colors = new CompactArray<IconEntry>(1024, 4, 3);
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="class">Token class.</param>
        /// <param name="iconSize">Initial size of the icon.</param>
        public IconSet(Type @class, int iconSize)
        {
            _Class = @class;
            _IconSize = iconSize;
            foreach (var f in _Class.GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                int i = Convert.ToInt32(f.GetValue(null));
                if (i != 0)
                    _Colors.ProvideSlot(i) = new IconEntry(this, f);
            }
        }

        public override IEnumerable<IBoundSettingNode> EnumerateItems()
        {
            return _Colors.WhereNotNullArray();
        }

        /// <summary>
        /// Returns the icon geometry associated with the specified token or the default value.
        /// </summary>
        /// <param name="token">Token value.</param>
        public ShapeResult GetGeometry(int token, LineSpan2 span)
        {
            if (_Colors == null)
                return default;
            return _Colors.TryGet(token)?.BuildGeometry(_IconSize, span) ?? default;
        }

        class IconEntry : SettingValueBase<string>, ISettingValue, IBoundSettingNode
        {
            /// <summary>
            /// Multiplies every number in a path string by scaleFactor. After an "A" or "a"
            /// command, only the next number is scaled and the following five items are skipped, so
            /// the arc's other numbers and its flags stay unchanged. Items that do not parse are
            /// kept as they are.
            /// </summary>
            static string FormatMargins(string iconString, double scaleFactor)
            {
                var items = iconString.Split(' ');
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] is "A" or "a")
                    {
                        if (double.TryParse(items[i + 1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d))
                            items[i + 1] = (d * scaleFactor).ToString(CultureInfo.InvariantCulture);
                        // The jump spans six items counting the one after the command, assuming
                        // numbers are separated by single spaces.
                        i += 5;
                    }
                    else if (double.TryParse(items[i], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d))
                        items[i] = (d * scaleFactor).ToString(CultureInfo.InvariantCulture);
                }
                return string.Join(" ", items);
            }

            readonly FieldInfo _Field;
            double _InitialIconSize;
            string _Value = UndefinedValue;

            public IconEntry(IconSet parent, FieldInfo field)
            {
                _Field = field;
            }

            public string Name => _Field.Name;

            public string Value { get => _Value; set => _Value = value; }

            public bool IsEmpty => string.IsNullOrEmpty(Value) || Value == UndefinedValue;

            public ShapeResult BuildGeometry(int iconSize, LineSpan2 span)
            {
                if (IsEmpty)
                    return default;

                // The format is "path|key=value;key=value". The only key read is linejoin, matched
                // case-insensitively. An unknown join name falls back to the default PenLineJoin.
                var parts = Value.Split('|');
                var iconString = parts[0];

                var lj = PenLineJoin.Miter;
                if (parts.Length > 1)
                {
                    foreach (var s in parts[1].Split(';'))
                    {
                        var kv = StringPairSplitter.TrySplitIntoKeyValue(s, '=', null, null);
                        if (kv.Key.ToLower() == "linejoin")
                            lj = EnumParser<PenLineJoin>.TryParse(kv.Value) ?? default;
                    }
                }

                // The unscaled height is measured once from the first path that is drawn and
                // cached. It is not measured again if Value changes later.
                if (_InitialIconSize == 0)
                    _InitialIconSize = new ShapeResult(Geometry.Parse(iconString), PenLineJoin.Miter).Bounds.Height;

                // Scales the icon to the span length. For example, a path 16 high drawn on a span
                // of length 8 is scaled by 0.5.
                iconString = FormatMargins(iconString, span.Length / _InitialIconSize);
                return new ShapeResult(Geometry.Parse(iconString), lj);
            }
        }
    }

    VirtualFileTree _StyleSettings;

    /// <summary>Folder that keeps icon settings for all known classes of tokens.</summary>
    VirtualFolder _ClassesFolder = new VirtualFolder(null);
    Dictionary<Type, IconSet> _Classes = new Dictionary<Type, IconSet>();

    /// <summary>Whether any of the known token classes reports icon entries.</summary>
    public bool HasAnyIcons => _Classes.Values.Any(c => c?.HasIcons ?? false);

    /// <summary>Looks up the token class or creates one.</summary>
    /// <param name="type">Token class</param>
    IconSet TryGetClass(Type type)
    {
        // Missing types are looked up once. A type without IconEnumAttribute is cached as null, so
        // later calls skip the attribute lookup.
        if (!_Classes.TryGetValue(type, out var c))
        {
            var a = type.GetCustomAttributes(typeof(IconEnumAttribute), true)?.FirstOrDefault() as IconEnumAttribute;
            if (a != null)
                c = RegisterClass(type, a.Path, a.ForcedSize);
            _Classes[type] = c;
        }
        return c;
    }

    /// <summary>Whether the token class has icons registered.</summary>
    /// <param name="type">Type of the token class.</param>
    /// <returns>True/False</returns>
    public bool HasIconSet(Type type)
    {
        return TryGetClass(type) != null;
    }

    /// <summary>Registers the specified class of tokens.</summary>
    /// <param name="type">Token class.</param>
    /// <param name="iconPath">Icon path</param>
    /// <param name="initialIconSize">Initial size of the icon.</param>
    public void RegisterType(Type type, string iconPath, int initialIconSize)
    {
        RegisterClass(type, iconPath, initialIconSize);
    }

    /// <summary>
    /// Registers a new IconSet under the icon path. If a tree is already attached and holds a
    /// folder at exactly that path, the new set is filled from it.
    /// </summary>
    IconSet RegisterClass(Type type, string iconPath, int initialIconSize)
    {
        var e = new IconSet(type, initialIconSize);
        _ClassesFolder.RegisterElementRecursively(iconPath, _Classes[type] = e, default(VirtualFolder.ElementReplacementPolicy));

        if (_StyleSettings is not null)
        {
            var f = _StyleSettings.GetRoot().LookupOutermostElementForPath<VirtualFolder>(iconPath, out var relPath);
            // The value in relPath equal to the path length means the whole path matched an
            // existing folder, not just a prefix of it.
            if (f != null && relPath == iconPath.Length)
                VirtualTreeHelpers.Instance.PopulateNodeFromModel(_StyleSettings, e, f, new VirtualFileTree.TreeChangeHandler(_StyleSettings), VirtualTreeHelpers.GetCurrentContext());
        }

        return e;
    }

    /// <summary>
    /// Creates a tree holding the icon settings of all registered token classes.
    /// </summary>
    public VirtualFileTree BuildTree()
    {
        var c = new VirtualFileTree(false);
        VirtualTreeHelpers.Instance.CopyToFolder(c.GetRoot(), _ClassesFolder, null, VirtualTreeHelpers.GetCurrentContext());
        return c;
    }

    /// <summary>
    /// Binds the icon settings to the specified tree.
    /// </summary>
    public void AttachTree(VirtualFileTree tree)
    {
        _StyleSettings = tree;
        // The tree is stored before binding. Classes registered later are then filled from this
        // tree.
        VirtualTreeHelpers.Instance.BindToFolder(tree, _ClassesFolder, tree.GetRoot(), new VirtualFileTree.TreeChangeHandler(tree), VirtualTreeHelpers.GetCurrentContext());
    }

    /// <summary>
    /// Returns the icon geometry for the specified token or the default value.
    /// </summary>
    public ShapeResult GetGeometry(object token, LineSpan2 span)
    {
        if (token == null)
            return default;
        return TryGetClass(token.GetType())?.GetGeometry(Convert.ToInt32(token), span) ?? default;
    }
}
