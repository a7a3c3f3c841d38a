#pragma warning disable 1591
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Dravidor.GUI.Portable.Converters;

public partial class XamlNamespaceProviders
{
    private partial class ConverterFactories
    {
        /// <summary>
        /// Each factory returns a new converter on every call, so per-instance settings are never
        /// shared between consumers. Only the template builders use the service provider.
        /// </summary>
        public static object CreateBoolToVisibility(IServiceProvider serviceProvider)
        {
            return new BoolToVisibilityConverter { VisibleWhenTrue = false, CollapsedOtherwise = false };
        }

        public static object CreateMultiVisibility(IServiceProvider serviceProvider)
        {
            return new MultiVisibilityConverter();
        }

        public static object CreateMultiVisibilityFirstOrAllOthersMatch(IServiceProvider serviceProvider)
        {
            return new MultiVisibilityConverter { ConversionMode = MultiVisibilityConverter.MultiVisibilityMode.FirstOrAllOthersMatch };
        }

        public static object CreateMultiVisibilityFirstAndAnyOthersMatch(IServiceProvider serviceProvider)
        {
            return new MultiVisibilityConverter { ConversionMode = MultiVisibilityConverter.MultiVisibilityMode.FirstAndAnyOthersMatch };
        }

        public static object CreateObjectToVisibilityWhenNull(IServiceProvider serviceProvider)
        {
            return new ObjectToVisibilityConverter { VisibleWhenNull = true };
        }

        public static object CreateObjectToVisibilityWhenNotNull(IServiceProvider serviceProvider)
        {
            return new ObjectToVisibilityConverter { VisibleWhenNull = false };
        }

        public static object CreateStringToVisibility(IServiceProvider serviceProvider)
        {
            return new StringToVisibilityConverter();
        }

        public static object CreateStringToVisibilityInverted(IServiceProvider serviceProvider)
        {
            return new StringToVisibilityConverter { MatchMode = StringToVisibilityConverterMode.Inverted };
        }

        public static object CreateStringToVisibilityList(IServiceProvider serviceProvider)
        {
            return new StringToVisibilityConverter { MatchMode = StringToVisibilityConverterMode.List };
        }

        public static object CreateBoolToOpacity(IServiceProvider serviceProvider)
        {
            return new BoolToOpacityConverter();
        }

        public static object CreateBoolToOpacityInverted(IServiceProvider serviceProvider)
        {
            return new BoolToOpacityConverter { Invert = true };
        }

        public static object CreateObjectToOpacity(IServiceProvider serviceProvider)
        {
            return new ObjectToOpacityConverter();
        }

        public static object CreateObjectToBoolTrueWhenNull(IServiceProvider serviceProvider)
        {
            return new ObjectToBoolConverter { TrueWhenNull = true };
        }

        public static object CreateObjectToBoolTreatEmptyAsNull(IServiceProvider serviceProvider)
        {
            // This differs from CreateObjectToBoolTrueWhenNull only by TreatEmptyStringAsNull.
            return new ObjectToBoolConverter { TrueWhenNull = true, TreatEmptyStringAsNull = true };
        }

        public static object CreateObjectToBoolFalseWhenNull(IServiceProvider serviceProvider)
        {
            return new ObjectToBoolConverter { TrueWhenNull = false };
        }

        public static object CreateStringToBool(IServiceProvider serviceProvider)
        {
            return new StringToBoolConverter();
        }

        public static object CreateStringToBoolList(IServiceProvider serviceProvider)
        {
            // StringToBoolConverter takes its match mode from StringToVisibilityConverterMode, so
            // adding or changing a mode there affects both converters.
            return new StringToBoolConverter { MatchMode = StringToVisibilityConverterMode.List };
        }

        public static object CreateStringToBoolInverted(IServiceProvider serviceProvider)
        {
            return new StringToBoolConverter { MatchMode = StringToVisibilityConverterMode.Inverted };
        }

        public static object CreateHexNumber(IServiceProvider serviceProvider)
        {
            return new HexNumberConverter();
        }

        public static object CreateHexNumberDecimalRounding(IServiceProvider serviceProvider)
        {
            // This differs from CreateHexNumber only by UseDecimalForRoundValues.
            return new HexNumberConverter { UseDecimalForRoundValues = true };
        }

        public static object CreateBoolInverter(IServiceProvider serviceProvider)
        {
            return new BoolInverter();
        }

        public static object CreateBoolToText(IServiceProvider serviceProvider)
        {
            return new BoolToTextConverter();
        }

        public static object CreateConditionalBrushSelector(IServiceProvider serviceProvider)
        {
            return new ConditionalBrushSelector();
        }

        public static object CreateConditionalObjectSelector(IServiceProvider serviceProvider)
        {
            return new ConditionalObjectSelector();
        }

        public static object CreateConditionalObjectSelectorNullCheck(IServiceProvider serviceProvider)
        {
            // This differs from CreateConditionalObjectSelector only by CheckForNull.
            return new ConditionalObjectSelector { CheckForNull = true };
        }

        public static object CreateCollectionToVisibilityWhenEmpty(IServiceProvider serviceProvider)
        {
            return new CollectionToVisibilityConverter { VisibleWhenEmpty = true };
        }

        public static object CreateCollectionToVisibilityWhenNotEmpty(IServiceProvider serviceProvider)
        {
            return new CollectionToVisibilityConverter { VisibleWhenEmpty = false };
        }

        public static object CreateEnumValueTemplate(IServiceProvider serviceProvider)
        {
            // The item and name scope are ignored. Each call builds a new TextBlock, and the item
            // reaches it only as the DataContext that the hosting control assigns.
            return new FuncDataTemplate<object>((item, nameScope) => (Control)BuildEnumValueTextBlock(serviceProvider));
        }

        public static object BuildEnumValueTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // The resource is looked up each time the template builds a control, using the service
            // provider captured when the template was created. If the resource found is not an
            // IValueConverter, the cast throws InvalidCastException.
            var converter = (IValueConverter)new StaticResourceExtension("EnumValueConverter").ProvideValue(serviceProvider);
            // The binding has no Path, so it targets the DataContext itself and the converter
            // receives the whole item.
            textBlock.Bind(TextBlock.TextProperty, new Binding { Converter = converter });
            return textBlock;
        }

        public static object CreateEnumNameTemplate(IServiceProvider serviceProvider)
        {
            return new FuncDataTemplate<object>((item, nameScope) => (Control)BuildEnumNameTextBlock(serviceProvider));
        }

        public static object BuildEnumNameTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // This uses the same "EnumValueConverter" key as BuildEnumValueTextBlock, so both
            // templates render identical text for the same item.
            var converter = (IValueConverter)new StaticResourceExtension("EnumValueConverter").ProvideValue(serviceProvider);
            textBlock.Bind(TextBlock.TextProperty, new Binding { Converter = converter });
            return textBlock;
        }

        public static object CreateLengthTransformer(IServiceProvider serviceProvider)
        {
            return new LengthTransformer();
        }

        public static object CreateEnumToBrush(IServiceProvider serviceProvider)
        {
            return new EnumToBrushConverter();
        }

        public static object CreateStringToFontWeight(IServiceProvider serviceProvider)
        {
            return new StringToFontWeightConverter();
        }

        public static object CreateBoolToFontWeight(IServiceProvider serviceProvider)
        {
            return new BoolToFontWeightConverter();
        }
    }
}
#pragma warning restore 1591
