using Avalonia.Media;
using System;
using System.Collections.Generic;
using Avalonia.Markup.Xaml.Styling;
using Avalonia;
using Dravidor.Core.Tools;
using Avalonia.Controls;
using Dravidor.Core.Settings;

// In a namespace of its own: GardaTec has a global ThemeManager of another shape.
namespace Dravidor.GUI.Portable.Theming;

public class ThemeManager : ThemedSettingsRoot
{
    readonly string _basePath;
    public readonly ColorManager CommonColors;
    TextStyles _textStyles;
    List<string> _themePaths = new List<string>();
    Dictionary<Type, IBrushLookup> _collectionsByEnum = new Dictionary<Type, IBrushLookup>();
    Dictionary<Type, BrushSet> _brushEnumeratorsByEnum = new Dictionary<Type, BrushSet>();
    Dictionary<Type, LazyPalette> _customEnumeratorsByEnum = new Dictionary<Type, LazyPalette>();
    Dictionary<Type, Func<object>> _typedPropertyInstanceProviders = new Dictionary<Type, Func<object>>();

    public ThemeManager(string basePath)
    {
        _basePath = basePath;
        CommonColors = new ColorManager(this, "Common Colors", true);
    }

    public void CheckWindowIcon(Window window)
    {
        if (window.Icon is  null)
        {
            string iconPath = _basePath;
        }
    }

    public void MergeAvaloniaResource(System.Reflection.Assembly a, string combinedPath)
    {
        if (combinedPath.EndsWith(".xaml"))
            combinedPath = combinedPath.Substring(0, combinedPath.Length - ".xaml".Length) + ".axaml";
        string url = "avares://" + a.GetName().Name + @"/" + combinedPath;
        var dict = new ResourceInclude((Uri)null)
        {
            Source = new Uri(url, UriKind.Absolute)
        };
        // Requires Application.Current to be set.
        Avalonia.Application.Current.Resources.MergedDictionaries.Add(dict);

    }

    public void OnControlAttached(Control control)
    {
    }

    [PublicAPI]
    public EnumBrushes<T1> CreateEnumSetting<T1>(string name, bool registerAsEnum) where T1 : struct, Enum
    {
        var setting = new EnumSettingsContainer<T1>();
        this.AddPlatformSettings(name, setting);
        if (registerAsEnum)
            _brushEnumeratorsByEnum[typeof(T1)] = setting.store;
        return setting.store;
    }

    public void RegisterLazyEnumColors<T1>(Func<EnumBrushes<T1>> settings) where T1 : struct, Enum
    {
        // The palette is built on first lookup and cached until ResetLazyPalettes.
        _customEnumeratorsByEnum[typeof(T1)] = new LazyPalette(() => settings());
    }

    public void ResetLazyPalettes()
    {
        foreach (var item in _customEnumeratorsByEnum.Values)
            item.Reset();
    }

    public static Color? ParseColorOrNull(string text)
    {
        return ThemedSettingsRoot.LogicalFormatter.ParseColor(text);
    }

    protected override ReflectedSettingChunkWrapper WrapChunk<T1>(T1 chunk)
    {
        if (chunk == null)
            throw new ArgumentNullException(nameof(chunk));

        return new ThemedSettingsWrapper(chunk, null, default(ReflectedSettingChunkWrapper.StructFieldContext), null);
    }

    internal void SetCollection(Type t, IBrushLookup coll)
    {
        _collectionsByEnum[t] = coll ?? throw new ArgumentNullException(nameof(coll));
    }

    public IBrush GetBrush2(Enum e)
    {
        var coll = LookupPalette(e.GetType());
        // Throws if the enum type has no registered collection; a missing brush index yields
        // whatever BrushAt returns.
        return coll.Collection?.BrushAt(Convert.ToInt32(e));
    }

    internal PaletteLookup LookupPalette(Type t)
    {
        if (t == null)
            return new PaletteLookup(null, null);

        // A lazy palette takes precedence over one registered through CreateEnumSetting.
        var coll = _customEnumeratorsByEnum.GetOrDefault(t)?.GetPalette();
        if (coll == null)
            coll = _brushEnumeratorsByEnum.GetOrDefault(t);
        var ext = _collectionsByEnum.GetOrDefault(t);
        return new PaletteLookup(coll, ext);
    }

    [PublicAPI]
    public IBrushProvider<T1> GetBrushProvider<T1>(QueryOptions options) where T1 : Enum
    {
        var lookup = LookupPalette(typeof(T1));
        // A collection that already provides brushes for T1 is preferred over building one from
        // the palette.
        if (lookup.Collection is IBrushProvider<T1> provider)
            return provider;
        if (lookup.Palette != null)
            return new EnumBrushProvider<T1>(lookup.Palette, (options & QueryOptions.Alternate) != 0);
        // Without Required, a missing palette returns null instead of throwing.
        if ((options & QueryOptions.Required) != 0)
            throw new Exception("Failed to query colors for " + typeof(T1).Name);
        return null;
    }

    public BrushSet GetBrushSet<T1>()
    {
        return LookupPalette(typeof(T1)).Palette;
    }

    internal TextStyles GetFontStyles(Type t)
    {
        // Only TextHighlightKind has styles; index 0 keeps the default style, 1 is bold, 2
        // underlined, 3 both.
        if (t == typeof(TextHighlightKind))
        {
            if (_textStyles == null)
            {
                var styles = new TextStyles.TextStyle[4];
                styles[1] = new TextStyles.TextStyle { FontWeight = FontWeight.Bold };
                styles[2] = new TextStyles.TextStyle { IsUnderlined = true };
                styles[3] = new TextStyles.TextStyle { FontWeight = FontWeight.Bold, IsUnderlined = true };
                _textStyles = new TextStyles(t, styles);
            }
            return _textStyles;
        }
        return null;
    }

    public void RegisterFactory<T1>(Func<T1> factory)
    {
        _typedPropertyInstanceProviders[typeof(T1)] = () => factory();
    }

    protected override T1 CreateValue<T1>()
    {
        var obj = _typedPropertyInstanceProviders.GetOrDefault(typeof(T1))?.Invoke() as T1;
        // Falls back to the parameterless constructor when no factory is registered or it returns
        // null or another type.
        if (obj == null)
            obj = new T1();
        return obj;
    }

    [PublicAPI]
    public ObservedValueNode<T1> ProvideChunk<T1>(string name, T1 value) where T1 : class, new()
    {
        return this.DoProvideReflectableChunk<T1>(name, value);
    }

    class LazyPalette
    {
        readonly Func<BrushSet> _factory;
        BrushSet _palette;

        public LazyPalette(Func<BrushSet> factory)
        {
            _factory = factory;
        }

        public BrushSet GetPalette()
        {
            if (_palette == null)
                _palette = _factory();
            return _palette;
        }

        public void Reset()
        {
            _palette = null;
        }
    }

    internal struct PaletteLookup
    {
        public BrushSet Palette;
        public IBrushLookup Collection;

        public bool HasAny => Palette != null || Collection != null;

        public PaletteLookup(BrushSet palette, IBrushLookup collection)
        {
            Palette = palette;
            Collection = collection;
        }
    }

    class EnumBrushProvider<T1> : IBrushProvider<T1> where T1 : Enum
    {
        BrushSet _palette;
        bool _alternate;

        public EnumBrushProvider(BrushSet palette, bool alternate)
        {
            _palette = palette;
            _alternate = alternate;
        }

        public IBrush GetBrush(T1 value)
        {
            int index = Convert.ToInt32(value);
            // Alternate picks the background brush of the entry and otherwise the foreground.
            var pair = _palette.Entries.TryGet(index);
            if (!_alternate)
                return pair.Foreground;
            return pair.Background;
        }
    }

    [Flags]
    public enum QueryOptions
    {
        None = 0,
        Required = 1,
        Alternate = 2,
    }
}
