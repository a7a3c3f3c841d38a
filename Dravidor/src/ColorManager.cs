using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dravidor.Core.Settings;
using Dravidor.Core.Tools;
using Avalonia.Media;
using Dravidor.GUI.Portable.Theming;

/// <summary>
/// Maps enum token types to colour palettes stored in the settings tree. Generation comes from the
/// theme manager's version counter.
/// </summary>
public class ColorManager : ITokenColorProvider, IThemeUpdateCounter
{
    ThemeManager _ThemeProvider;
    readonly string _FolderPath;
    readonly bool _IsApplicationStyle;

    /// <summary>
    /// Creates a color manager that keeps its settings under the specified folder.
    /// </summary>
    /// <param name="themeProvider">Theme manager that hosts the color settings.</param>
    /// <param name="folderPath">Setting folder path</param>
    /// <param name="isApplicationStyle">Whether the registered colors are also provided at the application level.</param>
    public ColorManager(ThemeManager themeProvider, string folderPath, bool isApplicationStyle)
    {
        _ThemeProvider = themeProvider;
        _FolderPath = folderPath;
        _IsApplicationStyle = isApplicationStyle;
    }

    /// <summary>
    /// Counter used to recalculate dependent styles.
    /// </summary>
    public int Generation => _ThemeProvider.GetCurrentThemeVersion();

    Dictionary<Type, EnumColorPalette> _PerTypeCollections = new Dictionary<Type, EnumColorPalette>();
    /// <summary>Returns color settings for the specified token.</summary>
    /// <param name="token">Token value.</param>
    /// <returns>True color value or null.</returns>
    public Color? GetTokenColor(object token)
    {
        if (token == null)
            return null;

        // The lookup uses the token's runtime type, so only tokens of an exact registered enum
        // type are found.
        if (_PerTypeCollections.TryGetValue(token.GetType(), out var v))
            return v.TryGetColor(Convert.ToInt32(token));

        return null;
    }

    /// <summary>
    /// Overwrites any existing entry for this type despite the name. RegisterEnum checks for
    /// duplicates before calling it.
    /// </summary>
    void RegisterTypeCollectionIfMissing(Type type, EnumColorPalette colors, string name)
    {
        _PerTypeCollections[type] = colors;
        // The settings folder path is the base folder plus "\\" plus the display name. For
        // example, "Colors" and "Tokens" give "Colors\\Tokens".
        _ThemeProvider.RegisterSettingsFolder(_FolderPath + "\\" + name, colors);
        if (_IsApplicationStyle)
            _ThemeProvider.SetCollection(type, colors);
    }

    /// <summary>Returns a color-to-brush mapping collection for tokens of the specified class.</summary>
    /// <typeparam name="T1">Token type.</typeparam>
    /// <exception cref="Exception">If the token class is not registered.</exception>
    [DoNotReportExceptionsInDebugger]
    public IBrushProvider<T1> GetPalette<T1>() where T1 : Enum
    {
        // A registered palette for another enum type does not cast to IBrushProvider<T1> and leads
        // to the exception.
        var v = _PerTypeCollections.GetOrDefault(typeof(T1)) as IBrushProvider<T1>;

        if (v == null)
            throw new Exception($"{typeof(T1)} is not registered with the color manager");
        return v;
    }

    /// <summary>
    /// Registers a color collection for a specific token type.
    /// </summary>
    /// <typeparam name="T1">Token type</typeparam>
    /// <param name="name">Token type display name.</param>
    /// <param name="options">Registration options.</param>
    /// <returns>Color collection for the specified token type.</returns>
    /// <exception cref="Exception">If the token type has been already registered.</exception>
    [DoNotReportExceptionsInDebugger]
    public IMutableBrushProvider<T1> RegisterEnum<T1>(string name, ColorizationStyleRegistrationOptions options = ColorizationStyleRegistrationOptions.HideUndefinedValue) where T1 : Enum
    {
        if (_PerTypeCollections.TryGetValue(typeof(T1), out var v))
        {
            // With AllowDuplicate, a second registration returns the existing palette, and the
            // options of the second call are ignored.
            if ((options & ColorizationStyleRegistrationOptions.AllowDuplicate) != 0)
                return (IMutableBrushProvider<T1>)v;
            throw new Exception($"{typeof(T1)} is already registered");
        }

        var s = new TypedColorPalette<T1>((options & ColorizationStyleRegistrationOptions.HideUndefinedValue) != 0);
        RegisterTypeCollectionIfMissing(typeof(T1), s, name);
        return s;
    }

    void IColorRegistry.RegisterEnum<T1>(string name, ColorizationStyleRegistrationOptions options)
    {
        RegisterEnum<T1>(name, options);
    }

    /// <summary>
    /// Holds one colour entry per enum value. With skipUndefinedValue, the member with value 0 gets
    /// no entry, so it never has a colour or brush.
    /// </summary>
    class EnumColorPalette : BoundSettingContainerBase, IBrushLookup
    {
        Type _TokenType;
        Dictionary<int, PaletteColorEntry> _NamesToColors = new Dictionary<int, PaletteColorEntry>();
        public EnumColorPalette(Type tokenType, bool skipUndefinedValue)
        {
            _TokenType = tokenType;
            foreach (var f in tokenType.GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                int i = Convert.ToInt32(f.GetValue(null));
                // Members that share a numeric value keep only the entry for the last one seen.
                if (!skipUndefinedValue || i != 0)
                    _NamesToColors[i] = new PaletteColorEntry(f);
            }
        }

        public IBrush BrushAt(int token)
        {
            return _NamesToColors.GetOrDefault(token)?.Brush;
        }

        /// <summary>
        /// Tokens that have no entry are ignored silently.
        /// </summary>
        protected void SetColor(int token, Color color)
        {
            var e = _NamesToColors.GetOrDefault(token);
            if (e != null)
                e.Value = color;
        }

        public override IEnumerable<IBoundSettingNode> EnumerateItems()
        {
            return _NamesToColors.Values.ToArray();
        }

        internal Color? TryGetColor(int token)
        {
            if (_NamesToColors.TryGetValue(token, out var e))
            {
                var r = e.Value;
                // The default Color means "not set" and is returned as null, so it cannot be used
                // as a real colour.
                return r == default ? null : r;
            }
            return null;
        }

        protected class PaletteColorEntry : SettingValueBase<Color>, ISettingValue, IBoundSettingNode
        {
            Color _Color;
            IBrush _Brush;
            readonly string _Name;
            public PaletteColorEntry(FieldInfo field)
            {
                _Name = field.Name;
            }
            public Color Value
            {
                get { return _Color; }
                // Changing the colour drops the cached brush, so the next Brush read builds a new
                // one.
                set { if (_Color != value) { _Color = value; _Brush = null; } }
            }

            public string Name => _Name;

            public IBrush Brush
            {
                get
                {
                    // The brush is built lazily. While the colour is the default, every read
                    // returns null.
                    if (_Brush == null)
                        if (_Color != default)
                            _Brush = new SolidColorBrush(_Color);
                    return _Brush;
                }
            }
        }
    }

    class TypedColorPalette<T1> : EnumColorPalette, IBrushProvider<T1>, IMutableBrushProvider<T1> where T1 : Enum
    {
        public TypedColorPalette(bool skipUndefinedValue) : base(typeof(T1), skipUndefinedValue)
        {
        }

        public IBrush GetBrush(T1 element)
        {
            return BrushAt(Convert.ToInt32(element));
        }

        public void SetBrush(T1 item, Color color)
        {
            SetColor(Convert.ToInt32(item), color);
        }
    }
}
