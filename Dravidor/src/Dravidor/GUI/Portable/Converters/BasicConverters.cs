using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Dravidor.GUI.Portable.Converters
{
    /// <summary>
    /// The converters that the shared resources register under the keys markup uses. Avalonia has
    /// no Visibility type, so the "visibility" converters produce the bool for IsVisible.
    /// </summary>
    static class ConverterHelpers
    {
        public static bool IsTrue(object value) => value is bool b && b;

        public static bool IsNullValue(object value, bool treatEmptyStringAsNull)
            => value == null || value == AvaloniaProperty.UnsetValue || (treatEmptyStringAsNull && value is string s && s.Length == 0);

        /// <summary>The value's text against a parameter; in list mode the parameter holds alternatives split by '|'.</summary>
        public static bool Matches(object value, object parameter, StringToVisibilityConverterMode mode)
        {
            string text = value?.ToString() ?? "";
            string param = parameter?.ToString() ?? "";
            switch (mode)
            {
                case StringToVisibilityConverterMode.List:
                    return param.Split('|').Any(p => p == text);
                case StringToVisibilityConverterMode.Inverted:
                    return text != param;
                default:
                    return text == param;
            }
        }

        public static double ParseDouble(object parameter, double fallback)
            => parameter != null && double.TryParse(parameter.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;
    }

    public abstract class OneWayConverter : IValueConverter
    {
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class BoolToVisibilityConverter : OneWayConverter
    {
        public bool VisibleWhenTrue { get; set; } = true;
        /// <summary>Kept from the WPF version, where hidden and collapsed differ; Avalonia only hides.</summary>
        public bool CollapsedOtherwise { get; set; } = true;

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => ConverterHelpers.IsTrue(value) == VisibleWhenTrue;
    }

    public class ObjectToVisibilityConverter : OneWayConverter
    {
        public bool VisibleWhenNull { get; set; }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => ConverterHelpers.IsNullValue(value, false) == VisibleWhenNull;
    }

    public class StringToVisibilityConverter : OneWayConverter
    {
        public StringToVisibilityConverterMode MatchMode { get; set; }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => ConverterHelpers.Matches(value, parameter, MatchMode);
    }

    public class StringToBoolConverter : StringToVisibilityConverter
    {
        /// <summary>Checking a radio-style item selects the value named by the parameter.</summary>
        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (MatchMode == StringToVisibilityConverterMode.Normal && ConverterHelpers.IsTrue(value) && parameter != null)
            {
                if (targetType != null && targetType.IsEnum)
                    return Enum.Parse(targetType, parameter.ToString());
                return parameter;
            }
            return AvaloniaProperty.UnsetValue;
        }
    }

    public class ObjectToBoolConverter : OneWayConverter
    {
        public bool TrueWhenNull { get; set; }
        public bool TreatEmptyStringAsNull { get; set; }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => ConverterHelpers.IsNullValue(value, TreatEmptyStringAsNull) == TrueWhenNull;
    }

    /// <summary>Full opacity for true (false with Invert); otherwise the opacity in the parameter, or 0.</summary>
    public class BoolToOpacityConverter : OneWayConverter
    {
        public bool Invert { get; set; }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => ConverterHelpers.IsTrue(value) != Invert ? 1.0 : ConverterHelpers.ParseDouble(parameter, 0);
    }

    /// <summary>Full opacity for a value; the opacity in the parameter, or 0, for null.</summary>
    public class ObjectToOpacityConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => ConverterHelpers.IsNullValue(value, false) ? ConverterHelpers.ParseDouble(parameter, 0) : 1.0;
    }

    public class BoolInverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !ConverterHelpers.IsTrue(value);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !ConverterHelpers.IsTrue(value);
    }

    /// <summary>The parameter is "text for false|text for true".</summary>
    public class BoolToTextConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var parts = (parameter?.ToString() ?? "False|True").Split('|');
            return ConverterHelpers.IsTrue(value) ? parts.ElementAtOrDefault(1) : parts[0];
        }
    }

    public class BoolToFontWeightConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => ConverterHelpers.IsTrue(value) ? FontWeight.Bold : FontWeight.Normal;
    }

    public class StringToFontWeightConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => ConverterHelpers.Matches(value, parameter, StringToVisibilityConverterMode.Normal) ? FontWeight.Bold : FontWeight.Normal;
    }

    public class CollectionToVisibilityConverter : OneWayConverter
    {
        public bool VisibleWhenEmpty { get; set; }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool empty = value switch
            {
                null => true,
                ICollection c => c.Count == 0,
                IEnumerable e => !e.Cast<object>().Any(),
                _ => false,
            };
            return empty == VisibleWhenEmpty;
        }
    }

    /// <summary>
    /// Shows a number in hexadecimal ("0x1000"); with UseDecimalForRoundValues, multiples of 1024
    /// read as sizes ("4K", "1M"). Text typed back may be hexadecimal with 0x or decimal.
    /// </summary>
    public class HexNumberConverter : IValueConverter
    {
        public bool UseDecimalForRoundValues { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;
            ulong v;
            try { v = System.Convert.ToUInt64(value, CultureInfo.InvariantCulture); }
            catch { return value.ToString(); }
            if (UseDecimalForRoundValues && v != 0)
            {
                if (v % (1024 * 1024) == 0)
                    return (v / (1024 * 1024)) + "M";
                if (v % 1024 == 0)
                    return (v / 1024) + "K";
            }
            return "0x" + v.ToString("x");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string s = value?.ToString().Trim() ?? "";
            ulong multiplier = 1;
            if (s.EndsWith("K", StringComparison.OrdinalIgnoreCase)) { multiplier = 1024; s = s.Substring(0, s.Length - 1); }
            else if (s.EndsWith("M", StringComparison.OrdinalIgnoreCase)) { multiplier = 1024 * 1024; s = s.Substring(0, s.Length - 1); }
            ulong v;
            bool ok = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ulong.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)
                : ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
            if (!ok)
                return AvaloniaProperty.UnsetValue;
            v *= multiplier;
            var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            return type == null || type == typeof(object) || type == typeof(string) ? v : System.Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Scales a length by the factor in the parameter (and adds an offset after a ';'), for
    /// example "0.5" for half the width or "1;-20" for the width less 20.
    /// </summary>
    public class LengthTransformer : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || value == AvaloniaProperty.UnsetValue)
                return AvaloniaProperty.UnsetValue;
            double v = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            var parts = (parameter?.ToString() ?? "1").Split(';');
            double factor = ConverterHelpers.ParseDouble(parts[0], 1);
            double offset = parts.Length > 1 ? ConverterHelpers.ParseDouble(parts[1], 0) : 0;
            return Math.Max(0, v * factor + offset);
        }
    }

    /// <summary>The text shown for an enum value: its [Description] or [DisplayName], else its name.</summary>
    public class EnumValueConverter : OneWayConverter
    {
        public static string GetText(object value)
        {
            if (value is not Enum e)
                return value?.ToString();
            var field = e.GetType().GetField(e.ToString(), BindingFlags.Public | BindingFlags.Static);
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description
                ?? field?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName
                ?? e.ToString();
        }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => GetText(value);
    }

    /// <summary>All values of the enum type of the value, to fill a list to choose it from.</summary>
    public class EnumValueFetcher : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var type = value?.GetType();
            if (type == null || !type.IsEnum)
                return null;
            return Enum.GetValues(type);
        }
    }
}
