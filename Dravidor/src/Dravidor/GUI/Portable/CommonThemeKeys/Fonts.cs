/*
 * Defines the resource keys for control, header, code and terminal fonts, and fills the running
 * application's resources with default values for them. Each key starts as a private FontKey
 * object, and other code can replace it through its setter. ProvideDefaultFonts writes a default
 * only for keys that still hold a FontKey, so a key that has been replaced keeps whatever its new
 * owner supplies.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Dravidor.GUI.Portable.CommonThemeKeys
{
    public static class Fonts
    {
        /// <summary>
        /// FontKey does not override equality, so resource lookups match by reference. Only the
        /// exact object stored in a key property finds its value; the name is used only by
        /// ToString.
        /// </summary>
        class FontKey
        {
            string _Name;
            public FontKey(string name) { _Name = name; }
            public override string ToString() { return _Name; }
        }

        public static object ControlFontFamilyKey { get; set; } = new FontKey("ControlFontFamily");
        public static object ControlFontSizeKey { get; set; } = new FontKey("ControlFontSize");

        public static object HeaderFontFamilyKey { get; set; } = new FontKey("HeaderFontFamily");
        public static object HeaderFontSizeKey { get; set; } = new FontKey("HeaderFontSize");

        public static object CodeFontFamilyKey { get; set; } = new FontKey("CodeFontFamily");
        public static object CodeFontSizeKey { get; set; } = new FontKey("CodeFontSize");

        public static object TerminalFontFamilyKey { get; set; } = new FontKey("TerminalFontFamily");
        public static object TerminalFontSizeKey { get; set; } = new FontKey("TerminalFontSize");

        public static void ProvideDefaultFonts()
        {
            var a = Application.Current;
            if (a == null)
                return;
            SetResource(a, ControlFontFamilyKey, () => TemplatedControl.FontFamilyProperty.GetDefaultValue(typeof(Window)));
            SetResource(a, ControlFontSizeKey, () => TemplatedControl.FontSizeProperty.GetDefaultValue(typeof(Window)));
            SetResource(a, HeaderFontFamilyKey, () => TemplatedControl.FontFamilyProperty.GetDefaultValue(typeof(Window)));
            SetResource(a, HeaderFontSizeKey, () => 22d);
            SetResource(a, CodeFontFamilyKey, () => new FontFamily("Consolas"));
            SetResource(a, CodeFontSizeKey, () => 12d);
            SetResource(a, TerminalFontFamilyKey, () => new FontFamily("Consolas"));
            SetResource(a, TerminalFontSizeKey, () => 12d);
        }

        static void SetResource(Application application, object key, System.Func<object> valueFactory)
        {
            if (key is FontKey)
            {
                // Exceptions from the factory or from the resource assignment are swallowed, so
                // one failing default leaves the others in place.
                try { application.Resources[key] = valueFactory(); }
                catch { }
            }
        }
    }
}
