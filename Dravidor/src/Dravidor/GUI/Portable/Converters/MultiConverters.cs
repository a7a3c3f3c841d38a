using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Dravidor.GUI.Portable.Converters
{
    /// <summary>
    /// Visible (true) when the bound flags match: all of them, the first or all others, or the
    /// first and any other.
    /// </summary>
    public class MultiVisibilityConverter : IMultiValueConverter
    {
        public enum MultiVisibilityMode
        {
            AllMatch,
            FirstOrAllOthersMatch,
            FirstAndAnyOthersMatch,
        }

        public MultiVisibilityMode ConversionMode { get; set; }

        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            var flags = values.Select(ConverterHelpers.IsTrue).ToArray();
            if (flags.Length == 0)
                return false;
            switch (ConversionMode)
            {
                case MultiVisibilityMode.FirstOrAllOthersMatch:
                    return flags[0] || flags.Skip(1).All(f => f);
                case MultiVisibilityMode.FirstAndAnyOthersMatch:
                    return flags[0] && flags.Skip(1).Any(f => f);
                default:
                    return flags.All(f => f);
            }
        }
    }

    /// <summary>
    /// Picks a brush by conditions: the bound flags come first, then the brushes. With one brush
    /// more than flags, the first brush is the default and each later one belongs to a flag; the
    /// last flag that is set wins. When gated, the last value is a gate: while it is false, the
    /// default applies.
    /// </summary>
    public class ConditionalBrushSelector : IMultiValueConverter
    {
        public bool IsGated { get; set; }

        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            var list = values.ToList();
            bool gateOpen = true;
            if (IsGated && list.Count > 0)
            {
                gateOpen = ConverterHelpers.IsTrue(list[list.Count - 1]);
                list.RemoveAt(list.Count - 1);
            }
            int flagCount = list.TakeWhile(v => v is bool).Count();
            var flags = list.Take(flagCount).Select(ConverterHelpers.IsTrue).ToArray();
            var brushes = list.Skip(flagCount).ToArray();
            bool hasDefault = brushes.Length > flags.Length;
            object result = hasDefault ? brushes[0] : null;
            if (gateOpen)
            {
                for (int i = 0; i < flags.Length; i++)
                    if (flags[i] && i + (hasDefault ? 1 : 0) < brushes.Length)
                        result = brushes[i + (hasDefault ? 1 : 0)];
            }
            return result as IBrush ?? AvaloniaProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Picks one of the values in the parameter ("value if true;value if false") by the first
    /// bound value: its flag, or with CheckForNull whether it is set.
    /// </summary>
    public class ConditionalObjectSelector : IMultiValueConverter, IValueConverter
    {
        public bool CheckForNull { get; set; }

        object Select(object value, object parameter, Type targetType)
        {
            bool condition = CheckForNull ? !ConverterHelpers.IsNullValue(value, false) : ConverterHelpers.IsTrue(value);
            var parts = (parameter?.ToString() ?? "").Split(';');
            string text = condition ? parts[0] : parts.ElementAtOrDefault(1);
            if (text == null)
                return AvaloniaProperty.UnsetValue;
            if (targetType == typeof(double) || targetType == typeof(double?))
                return ConverterHelpers.ParseDouble(text, 0);
            return text;
        }

        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
            => Select(values.FirstOrDefault(), parameter, targetType);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => Select(value, parameter, targetType);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// The brush for an enum value: [value, provider, fallback]. The provider gives the brushes of
    /// the value's enum type (it implements IBrushProvider of that type); without one, or without a
    /// brush for the value, the fallback brush applies.
    /// </summary>
    public class EnumToBrushConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            IBrush brush = null;
            if (values.Count > 1 && values[0] is Enum e && values[1] != null)
            {
                var providerType = typeof(IBrushProvider<>).MakeGenericType(e.GetType());
                if (providerType.IsInstanceOfType(values[1]))
                    brush = (IBrush)providerType.GetMethod(nameof(IBrushProvider<StringToVisibilityConverterMode>.GetBrush)).Invoke(values[1], new object[] { e });
            }
            return brush ?? (values.Count > 2 ? values[2] as IBrush : null) ?? AvaloniaProperty.UnsetValue;
        }
    }
}
