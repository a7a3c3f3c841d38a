using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Dravidor.Core.Settings;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Theming;
using CommonThemeKeys = Dravidor.GUI.Portable.CommonThemeKeys;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

// In the namespace of ThemeManager, out of the global namespace where GardaTec keeps its own theme types.
namespace Dravidor.GUI.Portable.Theming;

/// <summary>
/// Exposes theme resource keys as editable setting nodes; values live in Application resources, or
/// in the key wrapper before an Application exists.
/// </summary>
public class ThemeSettings : BoundSettingContainerBase, ISettingsWrapper, IPresentableNode, IBoundSettingNode
{
    /// <summary>
    /// This branch stores theming keys, not instances (used to allow merging the dictionary at the later point and delaying the instantiation of resources)
    /// </summary>
    const bool UseThemingKeysInDictionaries = true;
    const string BrushKey = nameof(BrushKey);
    const string FontFamilyKey = nameof(FontFamilyKey);
    const string FontSizeKey = nameof(FontSizeKey);
    public static readonly ThemeSettings Instance = new ThemeSettings();
    readonly Type _themedClassesBaseTypes = typeof(CommonThemeKeys.ActiveControl);

    public ThemeSettings()
    {
    }

    public override IEnumerable<IBoundSettingNode> EnumerateItems()
    {
        // Only static classes (abstract and sealed) in the same namespace as
        // CommonThemeKeys.ActiveControl become groups; Fonts is left out here and offered through
        // BuildFontSettings instead.
        foreach (var t in _themedClassesBaseTypes.Assembly.GetTypes())
            if (t.Namespace == _themedClassesBaseTypes.Namespace && t.IsAbstract && t.IsSealed && t != typeof(CommonThemeKeys.Fonts))
                yield return new TypeSettingGroup(this, t);
    }

    protected virtual void SetResourceValue(PropertyInfo info, object value)
    {
        // A property that does not yet hold a ResourceKey gets one built from its PropertyInfo; it
        // is stored back only when the property has a public setter, otherwise a fresh key is made
        // on every call.
        var key = info.GetValue(null) as ResourceKey;
        if (key == null)
        {
            key = new ResourceKey(info);
            if (info.GetSetMethod(false) != null)
                info.SetValue(null, key);
        }

        // Value2 keeps the value so reads still work when no Application is running.
        key.Value2 = value;
        //We may have been called before the Application has been initialized
        if (Application.Current != null)
            Application.Current.Resources[key] = value;
    }

    protected virtual object GetResourceValue(PropertyInfo info)
    {
        // With an Application present, the lookup goes through TryFindResource, so merged
        // dictionaries and styles can supply the value and Value2 is ignored.
        var key = info.GetValue(null);
        var app = Application.Current;
		object res = null;
		if (app != null)
			app.TryFindResource(key, out res);
        else if (key is ResourceKey wrapper)
            return wrapper.Value2;
		return res;
	}

	public void ApplyStyleMappings()
    {
        // Only the first style implementing IMappingApplier is applied; with no Application or no
        // such style this does nothing.
        var theme = Application.Current?.Styles.OfType<IMappingApplier>().FirstOrDefault();
        if (theme == null)
            return;

        theme.ApplyMappings(Application.Current);
        return;
    }

    public BoundSettingContainerBase BuildFontSettings()
    {
        return new ThemeKeysContainer(new TypeSettingGroup(this, typeof(CommonThemeKeys.Fonts)));
    }

    public void RefreshBoundSettings(Application app)
    {
        if (app == null)
            return;

        // Default fonts are provided before the refresh so FontSetting reads find a family and
        // size to write back.
        CommonThemeKeys.Fonts.ProvideDefaultFonts();
        foreach (var item in EnumerateItems())
        {
            if (item is IPresentableNode group)
            {
                foreach (var child in group.EnumerateItems())
                {
                    // Refresh writes each current value back, which pushes values held only in
                    // Value2 into the Application resources.
                    if (child is IRefreshable refreshable)
                        refreshable.Refresh();
                }
            }
        }
    }

    protected interface IRefreshable
    {
        void Refresh();
    }

    class TypeSettingGroup : IPresentableNode, IBoundSettingNode
    {
        readonly ThemeSettings _outer;
        Type _type;
        public TypeSettingGroup(ThemeSettings outer, Type type)
        {
            _outer = outer;
            _type = type;
        }

        public string Name => _type.Name;

        public IEnumerable<IBoundSettingNode> EnumerateItems()
        {
            foreach (var property in _type.GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                // Only writable static properties typed object are settings; a FontFamilyKey
                // property without a matching FontSizeKey sibling is skipped.
                if (property.PropertyType != typeof(object) || !property.CanWrite)
                    continue;
                // The display name is the property name minus the suffix, e.g. "TextBrushKey"
                // gives "Text".
                if (property.Name.EndsWith(BrushKey))
                    yield return new ColorSetting(_outer, property, property.Name.Substring(0, property.Name.Length - BrushKey.Length));
                else if (property.Name.EndsWith(FontFamilyKey))
                {
                    var name = property.Name.Substring(0, property.Name.Length - FontFamilyKey.Length);
                    var size = _type.GetProperty(name + FontSizeKey);
                    if (size == null)
                        continue;
                    yield return new FontSetting(_outer, property, size, name);
                }
            }
        }
    }


    protected class ResourceKey
    {
        readonly PropertyInfo _info;

        public ResourceKey(PropertyInfo info)
        {
            _info = info;
        }

        public override string ToString()
        {
            return _info.Name;
        }

        public object Value2 { get; set; }
    }

    class ColorSetting : SettingValueBase<Color>, ISettingValue, IBoundSettingNode, IRefreshable
    {
        readonly ThemeSettings _parent;
        PropertyInfo _wrapperProperty;
        readonly string _name;

        public ColorSetting(ThemeSettings parent, PropertyInfo wrapperProperty, string name)
        {
            _parent = parent;
            _wrapperProperty = wrapperProperty;
            _name = name;
        }

        public Color Value
        {
            // A missing or non-solid brush reads as default(Color), which also means empty.
            get { return (_parent.GetResourceValue(_wrapperProperty) as ISolidColorBrush)?.Color ?? default(Color); }
            set
            {
                // default(Color) stores null rather than a transparent brush, so "empty"
                // round-trips through the getter.
                _parent.SetResourceValue(_wrapperProperty, (value == default(Color)) ? null : new SolidColorBrush(value));
            }
        }
        public void Refresh()
        {
            Value = Value;
        }
        public string Name => _name;

    }

    class FontSetting : SettingValueBase<PortableFontSpecifier>, ISettingValue, IBoundSettingNode, IRefreshable
    {
        readonly ThemeSettings _parent;
        readonly PropertyInfo _wrapperFontFamily, _wrapperSize;
        readonly string _name;

        public FontSetting(ThemeSettings parent, PropertyInfo wrapperFamily, PropertyInfo wrapperSize, string name)
        {
            _parent = parent;
            _wrapperFontFamily = wrapperFamily;
            _wrapperSize = wrapperSize;
            _name = name;
        }

        public PortableFontSpecifier Value
        {
            get
            {
                if (_parent.GetResourceValue(_wrapperFontFamily) is FontFamily family)
                {
                    var size = _parent.GetResourceValue(_wrapperSize);
                    if (size != null)
                        return new PortableFontSpecifier { FontFamily = family.ToString(), Size = (int)Convert.ToDouble(size) };
                }
                return default(PortableFontSpecifier);
            }
            set
            {
                // A value with no family or a size of zero or less is ignored, leaving the
                // previous font unchanged.
                if (value.FontFamily != null && value.Size > 0)
                {
                    _parent.SetResourceValue(_wrapperFontFamily, new FontFamily(value.FontFamily));
                    // Size is stored as double.
                    _parent.SetResourceValue(_wrapperSize, value.Size);
                }
            }
        }
        public void Refresh()
        {
            Value = Value;
        }
        public string Name => _name;
    }

    class ThemeKeysContainer : BoundSettingContainerBase
    {
        TypeSettingGroup _node;
        public ThemeKeysContainer(TypeSettingGroup node)
        {
            _node = node;
        }

        public override IEnumerable<IBoundSettingNode> EnumerateItems()
        {
            yield return _node;
        }
    }
}
