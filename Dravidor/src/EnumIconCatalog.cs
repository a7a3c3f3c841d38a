/*
 * Maps enum values, and any other objects given an image provider, to image presentation rules. A
 * lookup first asks a per-type provider cache, which decodes bytes returned by a callback into a
 * bitmap for each integer value. If that gives no image, it falls back to an EnumIconSet built
 * from the type's IconEnumAttribute. Each EnumIconSet is registered in an in-memory folder under
 * the attribute's path, and trees loaded through LoadTreeFile or MergeTree are bound to that
 * folder. A set's per-value key strings are turned into images by the attached ImageResolver when
 * a rule is first built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Media;
using Dravidor.Core;
using Dravidor.Core.Collections;
using Dravidor.Core.Settings;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.RuleBased;

public class EnumIconCatalog : IRuleLookup
{
    /// <summary>
    /// Accumulated copy of every tree passed to MergeTree. It is null until the first merge, and
    /// while it is null new sets are not populated from any tree.
    /// </summary>
    VirtualFileTree rootItem;
    ImageResolver _imageResolver;
    /// <summary>
    /// Registry where each EnumIconSet sits at its attribute path. Registering a second set at an
    /// occupied path throws.
    /// </summary>
    VirtualFolder _iconFolder = new VirtualFolder(null);

    /// <summary>
    /// Keyed by enum type. A null value records that the type has no IconEnumAttribute, so the
    /// attribute is not looked up again.
    /// </summary>
    Dictionary<Type, EnumIconSet> _iconsByEnumType = new Dictionary<Type, EnumIconSet>();
    /// <summary>
    /// Provider caches, which LookupRule consults before the attribute-based sets.
    /// </summary>
    Dictionary<Type, ImageProviderCache> _rulesByType = new Dictionary<Type, ImageProviderCache>();

    /// <summary>
    /// Rule built from a single image key. Source keeps the name the resolver reported, so
    /// ResolveImage can pass it on.
    /// </summary>
    class NamedPresentationRule : PresentationRule
    {
        public string Source;
    }

    /// <summary>
    /// Lazy path used by LookupRule: it creates the set on the first request for a type.
    /// </summary>
    EnumIconSet LoadIconEnumImages(Type enumType)
    {
        if (!_iconsByEnumType.TryGetValue(enumType, out var data))
        {
            var attrs = enumType.GetCustomAttributes(typeof(IconEnumAttribute), true);
            if ((attrs?.FirstOrDefault() as IconEnumAttribute) is IconEnumAttribute attr)
                data = LoadIconEnumImages(enumType, attr.Path, attr.ForcedSize, attr.CustomLoaderType);

            // Also runs when no attribute was found, caching null for the type.
            _iconsByEnumType[enumType] = data;
        }

        return data;
    }

    /// <summary>
    /// Eagerly creates sets for the given types. Unlike the lazy path, a type without
    /// IconEnumAttribute throws here instead of being cached as null.
    /// </summary>
    public void RegisterEnumTypes(params Type[] types)
    {
        foreach (var t in types)
        {
            var attrs = t.GetCustomAttributes(typeof(IconEnumAttribute), true);

            var attr = attrs?.FirstOrDefault() as IconEnumAttribute;
            if (attr == null)
                throw new Exception("No IconEnumAttribute on " + t);

            LoadIconEnumImages(t, attr.Path, attr.ForcedSize, attr.CustomLoaderType);
        }
    }

    /// <summary>
    /// Key string marking a value with no image assigned; each IconEnumValue starts with it.
    /// </summary>
    public const string UndefinedValue = "UNDEFINED";
    public bool AnySetHasUndefinedValues => _iconsByEnumType.Values.Any(i => i != null && i.HasUndefinedValues);

    /// <summary>
    /// The set is placed in _iconFolder before its own source tree is loaded, so the binding done
    /// by MergeTree already finds it there.
    /// </summary>
    EnumIconSet LoadIconEnumImages(Type enumType, string parentDir, int forcedIconSize, Type customLoader = null)
    {
        if(_iconsByEnumType.TryGetValue(enumType, out var existing))
            return existing;

        IconSourceInfo sourceInfo = default;
        // A loader type that cannot be cast to IconSourceFactory leaves sourceInfo at its default.
        if (customLoader != null)
        {
            var factory = Activator.CreateInstance(customLoader) as IconSourceFactory;
            if (factory != null)
                sourceInfo = factory.GetSourceInfo();
        }
        EnumIconSet rv = new EnumIconSet(enumType, forcedIconSize, sourceInfo);
        _iconFolder.RegisterElementRecursively(parentDir, _iconsByEnumType[enumType] = rv, VirtualFolder.ElementReplacementPolicy.Throw);
        // When trees were merged earlier, the new set is populated from the tree only if the whole
        // parentDir resolves to an existing folder. A partial match, where remainder is shorter
        // than the path, is skipped.
        if (rootItem != null)
        {
            var el = rootItem.GetRoot().LookupOutermostElementForPath<VirtualFolder>(parentDir, out var remainder);
            if(el!=null && remainder == parentDir.Length)
                VirtualTreeHelpers.Instance.PopulateNodeFromModel(rootItem, rv, el, new VirtualFileTree.TreeChangeHandler(rootItem), VirtualTreeHelpers.GetCurrentContext());
        }
        if (sourceInfo.HasSource())
            LoadTreeFile(sourceInfo.TreeFile);

        return rv;
    }

    /// <summary>
    /// Copies the registered sets into a fresh tree and drops the folders left empty.
    /// </summary>
    public VirtualFileTree BuildVirtualTree()
    {
        var rv = new VirtualFileTree(false);
        VirtualTreeHelpers.Instance.CopyToFolder(rv.GetRoot(), _iconFolder, null, VirtualTreeHelpers.GetCurrentContext());
        rv.PruneEmptyFolders();
        return rv;
    }

    /// <summary>
    /// Attaching the same resolver again is accepted; a different one after the first throws.
    /// </summary>
    public void AttachResolver(ImageResolver resolver)
    {
        if (_imageResolver != null && _imageResolver != resolver)
            throw new Exception("Icon resolver already attached");
        _imageResolver = resolver;
    }

    /// <summary>
    /// A missing file is ignored and changes nothing.
    /// </summary>
    public void LoadTreeFile(string fileName)
    {
        if (!File.Exists(fileName))
            return;

        var vs = VirtualFileTree.LoadFromFile(fileName, false);
        MergeTree(vs);
    }

    /// <summary>
    /// Each merge adds to rootItem and then binds the whole accumulated tree to _iconFolder again.
    /// </summary>
    public void MergeTree(VirtualFileTree v)
    {
        if (rootItem == null)
            rootItem = new VirtualFileTree(false);
        v.CopyTo(rootItem);

        VirtualTreeHelpers.Instance.BindToFolder(rootItem, _iconFolder, rootItem.GetRoot(), new VirtualFileTree.TreeChangeHandler(rootItem), VirtualTreeHelpers.GetCurrentContext());
    }

    /// <summary>
    /// A provider rule wins only when it carries an image. A cached provider rule with no image
    /// falls through to the attribute-based set.
    /// </summary>
    public PresentationRule LookupRule(object e)
    {
        if (e == null)
            return null;
        var type = e.GetType();
        if (type == null)
            return null;

        if (_rulesByType.Count > 0 && _rulesByType.TryGetValue(type, out var rules))
        {
            var rv = rules.GetImageRule(e);
            if (rv != null && rv.Image != null)
                return rv;
        }
        // The null-conditional also skips Convert.ToInt32 when the type has no set, so an object
        // that cannot convert to int gives null here instead of throwing.
        return LoadIconEnumImages(type)?.ResolveValue(Convert.ToInt32(e), _imageResolver);
    }

    /// <summary>
    /// The wrapper hands only boxed T1 values to iconGetter and yields null for anything else.
    /// </summary>
    public void RegisterEnumImageProvider<T1>(Func<T1, byte[]> iconGetter, int iconSize) where T1 : struct, Enum
    {
        _rulesByType.GetOrInsert(typeof(T1), t => new ImageProviderCache(t2 =>
        {
            if (t2 is T1 gs)
                return iconGetter(gs);
            return null;
        }, iconSize));
    }

    public void RegisterImageProvider(Type type, Func<object, byte[]> iconSetter, int iconSize)
    {
        _rulesByType.GetOrInsert(type, t => new ImageProviderCache(t2 =>
        {
            // Compares exact runtime types, so instances of derived types yield no bytes.
            if (t2?.GetType() == type)
                return iconSetter(t2);
            return null;
        }, iconSize));
    }

    public ImageIcon GetIcon(string url) => string.IsNullOrEmpty(url) ? default : new ImageIcon(url);

    public ImageIcon ResolveImage(object targetObject)
    {
        if (targetObject == null)
            return default;

        var rule = LookupRule(targetObject);
        // Source is filled only for single-key rules. Animated, composed and provider rules give
        // null.
        return new ImageIcon(rule?.Image, rule?.ForcedImageSize, (rule as NamedPresentationRule)?.Source);
    }

    /// <summary>
    /// Per-type cache of rules keyed by each value's integer conversion, so the byte callback runs
    /// at most once per value.
    /// </summary>
    class ImageProviderCache
    {
        Func<object, byte[]> _getter;
        int _iconSize;
        CompactArray<PresentationRule> _rules = new CompactArray<PresentationRule>(1024, 4, 3);
        public ImageProviderCache(Func<object, byte[]> getter, int iconSize)
        {
            _getter = getter;
            _iconSize = iconSize;
        }
        public PresentationRule GetImageRule(object e)
        {
            int index = Convert.ToInt32(e);
            // A failed or null result is cached too. Any exception from the callback or from the
            // bitmap decode is swallowed, which leaves a rule with no image, and the callback is
            // not called again for that value.
            if (_rules.TryGet(index) == null && e != null)
            {
                var rule = new PresentationRule();
                try
                {
                    var bytes = _getter(e);
                    if (bytes != null)
                    {
                        rule.Image = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(bytes));
                        rule.ForcedImageSize = _iconSize;
                    }
                }
                catch
                {
                }

                _rules.ProvideSlot(index) = rule;
            }

            return _rules[index];
        }
    }

    /// <summary>
    /// Settings node for one enum type. It has one child per non-zero member, and each child's
    /// string Value names that member's image key.
    /// </summary>
    public class EnumIconSet : BoundSettingContainerBase, IIconEnumSource, IPresentableNode, IBoundSettingNode
    {
        private readonly Type _type;
        private readonly int _forcedIconSize;
        public readonly IconSourceInfo sourceInfo;
        CompactArray<IconEnumValue> _prematerializedIconsByValue = new CompactArray<IconEnumValue>(1024, 4, 3);
        public bool HasUndefinedValues => _prematerializedIconsByValue.Any((x) => x?.IsUndefined ?? false);

        public EnumIconSet(Type type, int forcedIconSize, IconSourceInfo info)
        {
            _type = type;
            _forcedIconSize = forcedIconSize;
            sourceInfo = info;
            foreach (var field in _type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                // Members that share a value share one slot, so one of them replaces the other.
                // Value 0 gets no entry at all.
                int value = Convert.ToInt32(field.GetValue(null));
                if (value != 0)
                    _prematerializedIconsByValue.ProvideSlot(value) = new IconEnumValue(this, field);
            }
        }

        public override IEnumerable<IBoundSettingNode> EnumerateItems()
        {
            return _prematerializedIconsByValue.WhereNotNullArray();
        }


        /// <summary>
        /// Null for a value with no member, or for a member whose key is undefined.
        /// </summary>
        public PresentationRule ResolveValue(int i, ImageResolver resolver)
        {
            return _prematerializedIconsByValue?.TryGet(i)?.BuildRule(resolver, _forcedIconSize);
        }
        public bool HasNoExternalSource()
        {
            return !sourceInfo.HasSource();
        }
        class IconEnumValue : SettingValueBase<string>, ISettingValue, IBoundSettingNode
        {
            private readonly FieldInfo _field;
            private readonly EnumIconSet icons;
            private PresentationRule _rule;
            /// <summary>
            /// Starts undefined, so BuildRule returns null until a key is assigned.
            /// </summary>
            string _untranslatedValue = UndefinedValue;
            public IconEnumValue(EnumIconSet icons, FieldInfo field)
            {
                this.icons = icons;
                _field = field;
            }

            public string Name => _field.Name;
            public string Value { get => _untranslatedValue; set => _untranslatedValue = value; }

            public bool IsUndefined => string.IsNullOrEmpty(Value) || Value == UndefinedValue;

            private ImageIcon TryGetKeyImage(ImageResolver resolver, string key)
            {
                if (icons.sourceInfo.HasSource() && key != null && key.StartsWith("@"))
                    key = icons.sourceInfo.KeyPrefix + key.Substring(1);
                if (resolver == null)
                    return default;
                return resolver.Resolve(key);
            }

            /// <summary>
            /// Builds the rule once and returns the kept _rule on later calls, whatever resolver is
            /// passed then. Only the ' + ' composed form is rebuilt on every call.
            /// </summary>
            public PresentationRule BuildRule(ImageResolver resolver, int forcedIconSize)
            {
                if (IsUndefined)
                    return null;
                if (_rule == null)
                {
                    var downloadable = Value;
                    // Variables in ${name} form are filled from the resolver's Entries before the
                    // key is parsed, so the substituted text can itself hold a frame range or a '
                    // + ' pair.
                    if (downloadable.Contains("${"))
                    {
                        var ctx = resolver;
                        downloadable = VariableSubstitutor.Substitute(downloadable, VariableSubstitutor.VariableSyntax, (name) => ctx?.Entries?.GetOrDefault(name));
                    }
                    // Expands a key such as 'spin{1-3}.png' into the frames 'spin1.png',
                    // 'spin2.png' and 'spin3.png', shown with Interval 200. Only the first {a-b}
                    // group is expanded.
                    bool ProcessAnimation()
                    {
                        if (!downloadable.Contains("{"))
                            return false;

                        var matcher = new System.Text.RegularExpressions.Regex(@"^(.*?)(\{(\d+)-(\d+)\})(.*?)$");
                        var match = matcher.Match(downloadable);
                        if (!match.Success)
                            return false;

                        string part1 = match.Groups[1].Value;
                        int s1 = int.Parse(match.Groups[3].Value);
                        int s2 = int.Parse(match.Groups[4].Value);
                        string part2 = match.Groups[5].Value;
                        var rule = new PresentationRule {Animation = new AnimatedImageCollection { Interval = 200 }};
                        

                        // The range is inclusive. When s1 is greater than s2, no frames are added,
                        // but the empty animation is still kept as _rule.
                        for (int i = s1; i <= s2; i++)
                        {
                            var el = $"{part1}{i}{part2}";

                            var pair = TryGetKeyImage(resolver, el);
                            
                           // Frames the resolver cannot find are left out rather than kept as
                           // gaps.
                           if(pair.source!=null)
                                rule.Animation.Images.Add(pair.source);
                        }
                        _rule = rule;
                        return true;
                    }

                    if (!ProcessAnimation())
                    {
                        // A ' + ' splits the key into two images that ImageComposer combines, as
                        // in 'base + badge'.
                        var tuple = StringPairSplitter.Split(downloadable, " + ", null, null);
                        if (tuple.Key != null)
                        {
                            var t1 = TryGetKeyImage(resolver, tuple.Key);
                            var t2 = TryGetKeyImage(resolver, tuple.Value);
                            return new PresentationRule() {Image = ImageComposer.Compose(t1.source, t2.source), ForcedImageSize = forcedIconSize};
                        }
                        else
                        {
                            var pair = TryGetKeyImage(resolver, downloadable);
                            // Plain single key; the resolver's reported name is kept as Source.
                            _rule = new NamedPresentationRule() {Image = pair.source, ForcedImageSize = forcedIconSize, Source = pair.name};
                        }
                    }
                }

                return _rule;
            }

        }
    }

}
