/*
 * Builds the program's shared XAML resource dictionaries in code: common resources, constants,
 * value converters, the settings group box theme and a list editing template. Each Populate method
 * opens a build context over a given dictionary and pushes it as parent. It then registers
 * entries, a few as plain values and most as deferred factories that run on first lookup, before
 * popping the parent and completing the context. Each Create method runs its Populate on a new
 * dictionary, and the common set merges in fresh constants and converters dictionaries. Nested
 * factory classes supply the deferred values, and the namespace providers give each context its
 * XML prefix map.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Data.Converters;
using Avalonia.Data;
using Avalonia.Controls.Templates;

[EditorBrowsable(EditorBrowsableState.Never)]
public partial class XamlNamespaceProviders
{
    /// <summary>
    /// Fills the given dictionary with the common resources: the constants and converters
    /// dictionaries as merged dictionaries, plus one deferred entry of its own. The two merged
    /// dictionaries are created anew on every call, so calling this twice on one dictionary merges
    /// two more copies.
    /// </summary>
    public static unsafe void PopulateCommonResources(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        // The context ties together the caller's service provider, the namespace map for this
        // document and the document's resource URI; every deferred factory registered below is
        // handed this same context.
        XamlBuildHelpers.XamlContext<ResourceDictionary> context = new XamlBuildHelpers.XamlContext<ResourceDictionary>(serviceProvider, new object[] { CommonNamespaceProvider.Instance }, "avares://DravidorPortableGUI/Common/Common.axaml");
        // Both roots point at the dictionary being filled, so the context treats it as the
        // document root.
        context.RootObject = resources;
        context.IntermediateRootObject = resources;
        var root = resources;
        var current = root;
        // The dictionary stays on the context's parent stack while entries are added; the
        // PopParent call below must balance this push.
        context.PushParent(current);
        var target = current;
        var merged = current;
        // Each merged dictionary is built right away with its own root service provider derived
        // from this context, while the entries inside it stay deferred; keys from both become
        // reachable through the common dictionary.
        merged.MergedDictionaries.Add(CreateConstantsResources(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(context)));
        merged.MergedDictionaries.Add(CreateConvertersResources(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(context)));
        // The key maps to a factory pointer, not to a panel; the CommonResources factory runs when
        // the key is first looked up, with a service provider built from this context.
        target.AddDeferred("HorizontalItemsPanel", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&CommonResources.CreateItemsPanel, context));
        // Popped before completion, so the parent stack is back at its starting depth.
        context.PopParent();
        // Marks the context finished once every entry is registered; the deferred factories were
        // given the context and use it later, when they run.
        context.Completion.Complete();
    }

    /// <summary>
    /// Convenience form for callers without a dictionary: creates an empty one, fills it through
    /// PopulateCommonResources and returns it.
    /// </summary>
    public static ResourceDictionary CreateCommonResources(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateCommonResources(serviceProvider, resources);
        return resources;
    }

    /// <summary>
    /// Fills the dictionary with the layout constants: four margins, a font size and a font weight
    /// stored as plain values, and four deferred entries for the two boolean lists, the progress
    /// icons and the delete button template.
    /// </summary>
    public static unsafe void PopulateConstantsResources(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        XamlBuildHelpers.XamlContext<ResourceDictionary> context = new XamlBuildHelpers.XamlContext<ResourceDictionary>(serviceProvider, new object[] { ConstantsNamespaceProvider.Instance }, "avares://DravidorPortableGUI/Common/Constants.axaml");
        context.RootObject = resources;
        context.IntermediateRootObject = resources;
        var root = resources;
        var current = root;
        context.PushParent(current);
        var target = current;
        if (current != null)
        {
            // Exactly ten entries are added below, so reserving Count + 10 slots lets the
            // dictionary take them without growing again; adding or removing an entry here means
            // changing this number too.
            current.EnsureCapacity(current.Count + 10);
        }

        // Deferred, so the array is created on first lookup; TrueFalse yields true then false, and
        // FalseTrue yields the reverse.
        target.AddDeferred("TrueFalse", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConstantsFactories.CreateBooleanList, context));
        target.AddDeferred("FalseTrue", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConstantsFactories.CreateReversedBooleanList, context));
        // Plain values are stored as they are, with no factory. Thickness takes left, top, right,
        // bottom, so both of these margins are 5 on the sides and 2 above and below.
        target.Add("BasicMargin", new Thickness(5d, 2d, 5d, 2d));
        target.Add("ControlMargin", new Thickness(5d, 2d, 5d, 2d));
        // A double literal, matching the double type Avalonia uses for font sizes.
        target.Add("LargeFontSize", 18d);
        target.Add("LargeFontWeight", FontWeight.Normal);
        // Only the left side is set here: 60 indents a subcategory. The sub-setting margin indents
        // by 25 and keeps the 2-unit top and bottom spacing of the basic margin.
        target.Add("SubcategoryMargin", new Thickness(60d, 0d, 0d, 0d));
        target.Add("SubSettingMargin", new Thickness(25d, 2d, 0d, 2d));
        // Both of these build drawings or templates, so they are deferred and created from
        // ConstantsFactories on first use.
        target.AddDeferred("ProgressIcons", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConstantsFactories.CreateProgressAnimation, context));
        target.AddDeferred("DeleteItemButton", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConstantsFactories.CreateComboBoxTemplate, context));
        context.PopParent();
        context.Completion.Complete();
    }

    public static ResourceDictionary CreateConstantsResources(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateConstantsResources(serviceProvider, resources);
        return resources;
    }

    /// <summary>
    /// Fills the dictionary with the value converters and enum data templates, every one of them
    /// registered as a deferred entry backed by a ConverterFactories method.
    /// </summary>
    public static unsafe void PopulateConvertersResources(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        XamlBuildHelpers.XamlContext<ResourceDictionary> context = new XamlBuildHelpers.XamlContext<ResourceDictionary>(serviceProvider, new object[] { ConvertersNamespaceProvider.Instance }, "avares://DravidorPortableGUI/Converters/Converters.axaml");
        context.RootObject = resources;
        context.IntermediateRootObject = resources;
        var root = resources;
        var current = root;
        context.PushParent(current);
        var target = current;
        if (current != null)
        {
            // 39 matches the number of deferred entries added below, so the dictionary reserves
            // room once; keep it in step when entries change.
            current.EnsureCapacity(current.Count + 39);
        }

        // The EnumValueConverter key is also looked up by name through StaticResourceExtension
        // when the enum templates build their controls, so renaming it breaks those templates.
        target.AddDeferred("EnumValueConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateEnumValueConverter, context));
        target.AddDeferred("EnumValueFetcher", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateEnumValueFetcher, context));
        target.AddDeferred("EnumValueConverterTemplate", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateConverterTemplate, context));
        target.AddDeferred("VisibleWhenTrue", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateVisibleWhenTrueConverter, context));
        target.AddDeferred("VisibleWhenFalse", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateVisibleWhenFalseConverter, context));
        // The two OtherwiseHidden entries set CollapsedOtherwise to false on
        // BoolToVisibilityConverter, whereas VisibleWhenTrue and VisibleWhenFalse leave it at the
        // converter's own default.
        target.AddDeferred("VisibleWhenTrueOtherwiseHidden", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateCollapsedVisibilityConverter, context));
        target.AddDeferred("VisibleWhenFalseOtherwiseHidden", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateBoolToVisibility, context));
        // VisibleWhenAllMatch uses MultiVisibilityConverter's default conversion mode; the next
        // two pick FirstOrAllOthersMatch and FirstAndAnyOthersMatch explicitly.
        target.AddDeferred("VisibleWhenAllMatch", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateMultiVisibility, context));
        target.AddDeferred("VisibleWhenFirstOrAllOthersMatch", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateMultiVisibilityFirstOrAllOthersMatch, context));
        target.AddDeferred("VisibleWhenFirstAndAnyOthersMatch", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateMultiVisibilityFirstAndAnyOthersMatch, context));
        target.AddDeferred("VisibleWhenNull", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateObjectToVisibilityWhenNull, context));
        target.AddDeferred("VisibleWhenNotNull", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateObjectToVisibilityWhenNotNull, context));
        // These three all use StringToVisibilityConverter: the default match mode for equals,
        // Inverted for not-equals and List for equals-any.
        target.AddDeferred("VisibleWhenEquals", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToVisibility, context));
        target.AddDeferred("VisibleWhenNotEquals", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToVisibilityInverted, context));
        target.AddDeferred("VisibleWhenEqualsAny", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToVisibilityList, context));
        target.AddDeferred("TransparentWhenFalse", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateBoolToOpacity, context));
        target.AddDeferred("TransparentWhenTrue", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateBoolToOpacityInverted, context));
        target.AddDeferred("TransparentWhenNull", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateObjectToOpacity, context));
        // All three share ObjectToBoolConverter: the first has TrueWhenNull set, the second adds
        // TreatEmptyStringAsNull, and the third has TrueWhenNull cleared.
        target.AddDeferred("TrueWhenNull", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateObjectToBoolTrueWhenNull, context));
        target.AddDeferred("TrueWhenNullOrEmpty", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateObjectToBoolTreatEmptyAsNull, context));
        target.AddDeferred("TrueWhenNotNull", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateObjectToBoolFalseWhenNull, context));
        // The boolean string tests reuse the StringToVisibilityConverterMode values for their
        // match mode: the default, List and Inverted.
        target.AddDeferred("TrueWhenEquals", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToBool, context));
        target.AddDeferred("TrueWhenEqualsAny", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToBoolList, context));
        target.AddDeferred("TrueWhenNotEquals", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToBoolInverted, context));
        // Both keys use HexNumberConverter; only the size variant turns on
        // UseDecimalForRoundValues.
        target.AddDeferred("HexNumberConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateHexNumber, context));
        target.AddDeferred("HexSizeConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateHexNumberDecimalRounding, context));
        target.AddDeferred("TrueWhenFalse", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateBoolInverter, context));
        target.AddDeferred("BoolToString", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateBoolToText, context));
        target.AddDeferred("ConditionalBrushSelector", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateConditionalBrushSelector, context));
        target.AddDeferred("ConditionalObjectSelector", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateConditionalObjectSelector, context));
        target.AddDeferred("NullBasedObjectSelector", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateConditionalObjectSelectorNullCheck, context));
        target.AddDeferred("VisibleWhenHasNoItems", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateCollectionToVisibilityWhenEmpty, context));
        target.AddDeferred("VisibleWhenHasItems", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateCollectionToVisibilityWhenNotEmpty, context));
        // EnumValuePresenter and EnumValueTemplate both yield data templates whose TextBlock shows
        // the bound item through the EnumValueConverter entry.
        target.AddDeferred("EnumValuePresenter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateEnumValueTemplate, context));
        target.AddDeferred("EnumValueTemplate", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateEnumNameTemplate, context));
        target.AddDeferred("LengthTransformer", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateLengthTransformer, context));
        target.AddDeferred("EnumToBrushConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateEnumToBrush, context));
        target.AddDeferred("BoldWhenEquals", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToFontWeight, context));
        target.AddDeferred("BoldWhenTrue", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateBoolToFontWeight, context));
        context.PopParent();
        context.Completion.Complete();
    }

    public static ResourceDictionary CreateConvertersResources(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateConvertersResources(serviceProvider, resources);
        return resources;
    }

    /// <summary>
    /// Fills the dictionary with one deferred entry keyed by the SettingsGroupBox type rather than
    /// a string, so a lookup by that control type finds the theme.
    /// </summary>
    public static unsafe void PopulateSettingsGroupBoxTheme(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        // Same context setup as the other Populate methods, but naming the settings group box
        // document.
        XamlBuildHelpers.XamlContext<ResourceDictionary> context = new XamlBuildHelpers.XamlContext<ResourceDictionary>(serviceProvider, new object[] { SettingsGroupBoxResourcesUri.Instance }, "avares://DravidorPortableGUI/Controls/Specialized/SettingsGroupBox.axaml");
        context.RootObject = resources;
        context.IntermediateRootObject = resources;
        var root = resources;
        var current = root;
        context.PushParent(current);
        // The factory loads the theme from the compiled document when this type key is first
        // resolved.
        current.AddDeferred(typeof(SettingsGroupBox), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&SettingsGroupBoxThemeFactories.CreateSettingsGroupBoxTheme, context));
        context.PopParent();
        context.Completion.Complete();
    }

    public static ResourceDictionary CreateSettingsGroupBoxTheme(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateSettingsGroupBoxTheme(serviceProvider, resources);
        return resources;
    }

    /// <summary>
    /// Fills the dictionary with the StringListEditor template, taken on first lookup from the list
    /// editor templates dictionary.
    /// </summary>
    public static unsafe void PopulateListEditorTemplates(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        XamlBuildHelpers.XamlContext<ResourceDictionary> context = new XamlBuildHelpers.XamlContext<ResourceDictionary>(serviceProvider, new object[] { EmptyXmlNamespaceProvider.Instance }, "avares://DravidorPortableGUI/Lists/ListEditorTemplates.axaml");
        context.RootObject = resources;
        context.IntermediateRootObject = resources;
        var root = resources;
        var current = root;
        context.PushParent(current);
        // Registered under a string key, unlike the type-keyed theme above.
        current.AddDeferred("StringListEditor", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ListEditorStringResourcesUri.CreateDataTemplate, context));
        context.PopParent();
        context.Completion.Complete();
    }

    /// <summary>
    /// Returns a new dictionary holding only the StringListEditor entry.
    /// </summary>
    public static ResourceDictionary CreateListEditorTemplates(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateListEditorTemplates(serviceProvider, resources);
        return resources;
    }

    /// <summary>
    /// Maps each XML prefix used in the XAML documents to the CLR namespaces and assemblies it
    /// covers. The map is built on the first read of XmlNamespaces and then reused by that
    /// instance; the derived providers at the end inherit it unchanged.
    /// </summary>
    internal class XmlNamespaceProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
    {
        /// <summary>
        /// Null until XmlNamespaces is first read.
        /// </summary>
        private IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> xmlNamespaces;
        /// <summary>
        /// Set by the static constructor; reading it through a derived class name still yields this
        /// one XmlNamespaceProvider object.
        /// </summary>
        public static IAvaloniaXamlIlXmlNamespaceInfoProvider Instance;

        private static AvaloniaXamlIlXmlNamespaceInfo
            CreateNamespaceInfo(string clrNamespace, string assemblyName)
        {
            return new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = clrNamespace, ClrAssemblyName = assemblyName };
        }

        /// <summary>
        /// Builds a fresh map on each call; XmlNamespaces calls it once per instance and caches the
        /// result.
        /// </summary>
        private static IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>
            BuildXmlNamespaces()
        {
            // Seven prefixes are added below, so this capacity fits them exactly.
            var namespaces =
                new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>(7);
            // The empty key is the default XML namespace. It lists many CLR namespaces across
            // several assemblies, with Avalonia.Controls appearing for Avalonia.Base,
            // Avalonia.Controls.DataGrid and Avalonia.Controls, so unprefixed elements can name
            // types from any of them.
            namespaces.Add("",
                new[]
                {
                    CreateNamespaceInfo("Avalonia", "Avalonia.Base"), CreateNamespaceInfo("Avalonia.Animation", "Avalonia.Base"),
                    CreateNamespaceInfo("Avalonia.Animation.Easings", "Avalonia.Base"), CreateNamespaceInfo("Avalonia.Controls", "Avalonia.Base"),
                    CreateNamespaceInfo("Avalonia.Data", "Avalonia.Base"), CreateNamespaceInfo("Avalonia.Data.Converters", "Avalonia.Base"),
                    CreateNamespaceInfo("Avalonia.Input", "Avalonia.Base"),
                    CreateNamespaceInfo("Avalonia.Input.GestureRecognizers", "Avalonia.Base"),
                    CreateNamespaceInfo("Avalonia.Input.TextInput", "Avalonia.Base"), CreateNamespaceInfo("Avalonia.Layout", "Avalonia.Base"),
                    CreateNamespaceInfo("Avalonia.LogicalTree", "Avalonia.Base"), CreateNamespaceInfo("Avalonia.Media", "Avalonia.Base"),
                    CreateNamespaceInfo("Avalonia.Media.Imaging", "Avalonia.Base"),
                    CreateNamespaceInfo("Avalonia.Media.Transformation", "Avalonia.Base"), CreateNamespaceInfo("Avalonia.Styling", "Avalonia.Base"),
                    CreateNamespaceInfo("Avalonia.Controls", "Avalonia.Controls.DataGrid"),
                    CreateNamespaceInfo("Avalonia.Controls.Collections", "Avalonia.Controls.DataGrid"),
                    CreateNamespaceInfo("Avalonia.Controls.Primitives", "Avalonia.Controls.DataGrid"),
                    CreateNamespaceInfo("Avalonia", "Avalonia.Controls"), CreateNamespaceInfo("Avalonia.Automation", "Avalonia.Controls"),
                    CreateNamespaceInfo("Avalonia.Controls", "Avalonia.Controls"), CreateNamespaceInfo("Avalonia.Controls.Embedding", "Avalonia.Controls"),
                    CreateNamespaceInfo("Avalonia.Controls.Presenters", "Avalonia.Controls"), CreateNamespaceInfo("Avalonia.Controls.Primitives", "Avalonia.Controls"),
                    CreateNamespaceInfo("Avalonia.Controls.Shapes", "Avalonia.Controls"), CreateNamespaceInfo("Avalonia.Controls.Templates", "Avalonia.Controls"),
                    CreateNamespaceInfo("Avalonia.Controls.Notifications", "Avalonia.Controls"), CreateNamespaceInfo("Avalonia.Controls.Chrome", "Avalonia.Controls"),
                    CreateNamespaceInfo("Avalonia.Controls.Documents", "Avalonia.Controls"), CreateNamespaceInfo("Avalonia.Fonts.Inter", "Avalonia.Fonts.Inter"),
                    CreateNamespaceInfo("Avalonia.Data", "Avalonia.Markup"), CreateNamespaceInfo("Avalonia.Markup.Data", "Avalonia.Markup"),
                    CreateNamespaceInfo("Avalonia.Markup.Xaml.MarkupExtensions", "Avalonia.Markup.Xaml"),
                    CreateNamespaceInfo("Avalonia.Markup.Xaml.Styling", "Avalonia.Markup.Xaml"),
                    CreateNamespaceInfo("Avalonia.Markup.Xaml.Templates", "Avalonia.Markup.Xaml"),
                    CreateNamespaceInfo("Avalonia.Themes.Fluent", "Avalonia.Themes.Fluent")
                });

            // The x, mc and d prefixes map to empty lists, so they resolve to no CLR namespace and
            // contribute no types.
            namespaces.Add("x", new AvaloniaXamlIlXmlNamespaceInfo[0]);

            namespaces.Add("mc", new AvaloniaXamlIlXmlNamespaceInfo[0]);

            namespaces.Add("d", new AvaloniaXamlIlXmlNamespaceInfo[0]);

            // The project prefixes point at namespaces inside the DravidorPortableGUI assembly.
            namespaces.Add("SpecializedPortableControls",
                new[] { CreateNamespaceInfo("Dravidor.GUI.Portable.Controls.Specialized", "DravidorPortableGUI") });

            namespaces.Add("BasicControls", new[] { CreateNamespaceInfo("Dravidor.GUI.Portable.Controls.Basic", "DravidorPortableGUI") });

            // Here local means the advanced editor's auxiliary controls;
            // AdvancedEditorNamespaceProvider replaces this entry with the advanced editor
            // namespace itself.
            namespaces.Add("local",
                new[]
                {
                    CreateNamespaceInfo("Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls", "DravidorPortableGUI")
                });

            return namespaces;
        }

        /// <summary>
        /// Virtual so a subclass could supply its own map; none of the subclasses in this file
        /// overrides it.
        /// </summary>
        public virtual IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>
            XmlNamespaces
        {
            get
            {
                // Lazy build on first read; later reads return the same dictionary object.
                if (this.xmlNamespaces == null)
                {
                    this.xmlNamespaces = BuildXmlNamespaces();
                }

                return this.xmlNamespaces;
            }
        }

        /// <summary>
        /// Public and parameterless, as the static constructor and the five empty subclasses need.
        /// </summary>
        public XmlNamespaceProvider()
        {
        }

        /// <summary>
        /// Runs before Instance is first read and creates the shared provider.
        /// </summary>
        static XmlNamespaceProvider()
        {
            Instance = new XmlNamespaceProvider();
        }
    }

    internal partial class AdvancedEditorNamespaceProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
    {
        /// <summary>
        /// Null until the first read of XmlNamespaces, then holds the adjusted copy.
        /// </summary>
        private IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> cachedXmlNamespaces;
        /// <summary>
        /// Created once by the static constructor.
        /// </summary>
        public static IAvaloniaXamlIlXmlNamespaceInfoProvider AdvancedEditorProvider;

        private static AvaloniaXamlIlXmlNamespaceInfo CreateNamespaceInfo(string clrNamespace, string assemblyName)
        {
            return new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = clrNamespace, ClrAssemblyName = assemblyName };
        }

        /// <summary>
        /// The common prefixes, with "local" pointing at the advanced editor controls.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces
        {
            get
            {
                if (cachedXmlNamespaces == null)
                {
                    // Copies the base map's entries into a new dictionary, so the shared base map
                    // is left unchanged; the value lists themselves are shared, not copied.
                    var namespaces = new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>(XmlNamespaceProvider.Instance.XmlNamespaces);
                    // Indexer assignment replaces the existing local entry instead of throwing the
                    // way Add would on a duplicate key, pointing local at
                    // Dravidor.GUI.Portable.AdvancedEditor.
                    namespaces["local"] = new[] { CreateNamespaceInfo("Dravidor.GUI.Portable.AdvancedEditor", "DravidorPortableGUI") };
                    cachedXmlNamespaces = namespaces;
                }
                return cachedXmlNamespaces;
            }
        }

        static AdvancedEditorNamespaceProvider()
        {
            AdvancedEditorProvider = new AdvancedEditorNamespaceProvider();
        }
    }

    private partial class ConverterFactories
    {
        /// <summary>
        /// Backs VisibleWhenFalseOtherwiseHidden: VisibleWhenTrue false reverses the test, and
        /// CollapsedOtherwise false is set explicitly rather than left at the converter's default.
        /// </summary>
        public static object CreateBoolToVisibility(IServiceProvider serviceProvider)
        {
            return new BoolToVisibilityConverter { VisibleWhenTrue = false, CollapsedOtherwise = false };
        }

        /// <summary>
        /// No mode is set, so the converter's default conversion mode applies; VisibleWhenAllMatch
        /// is registered to this factory.
        /// </summary>
        public static object CreateMultiVisibility(IServiceProvider serviceProvider)
        {
            return new MultiVisibilityConverter();
        }

        /// <summary>
        /// Same converter type, switched to FirstOrAllOthersMatch for
        /// VisibleWhenFirstOrAllOthersMatch.
        /// </summary>
        public static object CreateMultiVisibilityFirstOrAllOthersMatch(IServiceProvider serviceProvider)
        {
            return new MultiVisibilityConverter { ConversionMode = MultiVisibilityConverter.MultiVisibilityMode.FirstOrAllOthersMatch };
        }

        public static object CreateMultiVisibilityFirstAndAnyOthersMatch(IServiceProvider serviceProvider)
        {
            return new MultiVisibilityConverter { ConversionMode = MultiVisibilityConverter.MultiVisibilityMode.FirstAndAnyOthersMatch };
        }

        /// <summary>
        /// One flag with two opposite settings: VisibleWhenNull uses true here, and
        /// VisibleWhenNotNull uses false in the next factory.
        /// </summary>
        public static object CreateObjectToVisibilityWhenNull(IServiceProvider serviceProvider)
        {
            return new ObjectToVisibilityConverter { VisibleWhenNull = true };
        }

        public static object CreateObjectToVisibilityWhenNotNull(IServiceProvider serviceProvider)
        {
            return new ObjectToVisibilityConverter { VisibleWhenNull = false };
        }

        /// <summary>
        /// Default match mode, used for VisibleWhenEquals; the next two factories pick Inverted and
        /// List.
        /// </summary>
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
            // Default BoolToOpacityConverter backs TransparentWhenFalse; the inverted one below
            // sets Invert for TransparentWhenTrue.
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
            // TrueWhenNull is registered to this factory; the next one adds TreatEmptyStringAsNull
            // for TrueWhenNullOrEmpty, and the one after clears the flag for TrueWhenNotNull.
            return new ObjectToBoolConverter { TrueWhenNull = true };
        }

        public static object CreateObjectToBoolTreatEmptyAsNull(IServiceProvider serviceProvider)
        {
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
            // List mode for TrueWhenEqualsAny, taken from the visibility converter's mode enum.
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
            // UseDecimalForRoundValues is set here; this factory backs HexSizeConverter, while
            // HexNumberConverter uses the defaults.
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
            // CheckForNull is set; this backs NullBasedObjectSelector, while
            // ConditionalObjectSelector leaves the flag unset.
            return new ConditionalObjectSelector { CheckForNull = true };
        }

        public static object CreateCollectionToVisibilityWhenEmpty(IServiceProvider serviceProvider)
        {
            // VisibleWhenEmpty true backs VisibleWhenHasNoItems; the next factory clears it for
            // VisibleWhenHasItems.
            return new CollectionToVisibilityConverter { VisibleWhenEmpty = true };
        }

        public static object CreateCollectionToVisibilityWhenNotEmpty(IServiceProvider serviceProvider)
        {
            return new CollectionToVisibilityConverter { VisibleWhenEmpty = false };
        }

        /// <summary>
        /// The lambda ignores the item and name scope and captures serviceProvider from this call,
        /// so every control the template builds resolves EnumValueConverter through that same
        /// provider.
        /// </summary>
        public static object CreateEnumValueTemplate(IServiceProvider serviceProvider)
        {
            return new FuncDataTemplate<object>((item, nameScope) => (Control)BuildEnumValueTextBlock(serviceProvider));
        }

        /// <summary>
        /// Creates the TextBlock whose Text is bound to the data context itself, run through the
        /// converter found under the EnumValueConverter key.
        /// </summary>
        public static object BuildEnumValueTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // The key is resolved each time a TextBlock is built; the cast throws
            // InvalidCastException if the entry under that key is not an IValueConverter.
            var converter = (IValueConverter)new StaticResourceExtension("EnumValueConverter").ProvideValue(serviceProvider);
            // A Binding with no path takes the data context as its source value, so the converter
            // receives the whole item.
            textBlock.Bind(TextBlock.TextProperty, new Binding { Converter = converter });
            return textBlock;
        }

        /// <summary>
        /// Backs the EnumValueTemplate key; its builder below has the same body as
        /// BuildEnumValueTextBlock.
        /// </summary>
        public static object CreateEnumNameTemplate(IServiceProvider serviceProvider)
        {
            return new FuncDataTemplate<object>((item, nameScope) => (Control)BuildEnumNameTextBlock(serviceProvider));
        }

        public static object BuildEnumNameTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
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

        public static object CreateEnumValueConverter(IServiceProvider serviceProvider)
        {
            return new EnumValueConverter();
        }

        public static object CreateEnumValueFetcher(IServiceProvider serviceProvider)
        {
            return new EnumValueFetcher();
        }

        /// <summary>
        /// Backs EnumValueConverterTemplate and builds the same TextBlock as
        /// CreateEnumValueTemplate.
        /// </summary>
        public static object CreateConverterTemplate(IServiceProvider serviceProvider)
        {
            return new FuncDataTemplate<object>((item, nameScope) => (Control)BuildEnumValueTextBlock(serviceProvider));
        }

        public static object CreateVisibleWhenTrueConverter(IServiceProvider serviceProvider)
        {
            // VisibleWhenTrue and VisibleWhenFalse differ only in this flag and leave
            // CollapsedOtherwise unset.
            return new BoolToVisibilityConverter { VisibleWhenTrue = true };
        }

        public static object CreateVisibleWhenFalseConverter(IServiceProvider serviceProvider)
        {
            return new BoolToVisibilityConverter { VisibleWhenTrue = false };
        }

        public static object CreateCollapsedVisibilityConverter(IServiceProvider serviceProvider)
        {
            // Backs VisibleWhenTrueOtherwiseHidden: like VisibleWhenTrue, but with
            // CollapsedOtherwise explicitly false.
            return new BoolToVisibilityConverter { VisibleWhenTrue = true, CollapsedOtherwise = false };
        }
    }


    /// <summary>
    /// The constants' deferred entries: the boolean lists that choice lists bind to, the frames of
    /// the progress icon and the delete button of editable lists.
    /// </summary>
    private static class ConstantsFactories
    {
        /// <summary>
        /// A new array per call; TrueFalse and FalseTrue are registered to these two factories.
        /// </summary>
        public static object CreateBooleanList(IServiceProvider serviceProvider) => new[] { true, false };

        public static object CreateReversedBooleanList(IServiceProvider serviceProvider) => new[] { false, true };

        /// <summary>Eight frames of a spinning arc, one every 100 ms.</summary>
        public static object CreateProgressAnimation(IServiceProvider serviceProvider)
        {
            // Interval and the eight frames added below make up one full rotation of the spinner.
            var animation = new Dravidor.GUI.Portable.Controls.RuleBased.AnimatedImageCollection { Interval = 100 };
            // Each pass adds one frame; frame i starts its arc at i times 45 degrees, so eight
            // frames step once round the circle.
            for (int i = 0; i < 8; i++)
            {
                // The arc spans 1.25 pi, which is 225 degrees: for i = 0 it runs from 0 to 225
                // degrees, and for i = 1 from 45 to 270.
                double startAngle = i * Math.PI / 4, endAngle = startAngle + Math.PI * 1.25;
                // Points lie on a circle of radius 6 around (8, 8): for i = 0 the start is (14, 8)
                // and the end, at 225 degrees, about (3.76, 3.76). The figure is left open so no
                // line joins the arc's ends.
                var figure = new PathFigure { StartPoint = new Point(8 + 6 * Math.Cos(startAngle), 8 + 6 * Math.Sin(startAngle)), IsClosed = false };
                // IsLargeArc must be true because the sweep exceeds 180 degrees; with false, the
                // arc between the same two points would take the short 135-degree way round.
                // Clockwise follows increasing angle in screen coordinates, where y grows
                // downward.
                figure.Segments.Add(new ArcSegment { Point = new Point(8 + 6 * Math.Cos(endAngle), 8 + 6 * Math.Sin(endAngle)), Size = new Size(6, 6), IsLargeArc = true, SweepDirection = SweepDirection.Clockwise });
                var geometry = new PathGeometry();
                geometry.Figures.Add(figure);
                var group = new DrawingGroup();
                // The transparent 16 by 16 square gives every frame the same bounds; without it,
                // each frame's size would follow its own arc and the icon would shift from frame
                // to frame.
                group.Children.Add(new GeometryDrawing { Geometry = new RectangleGeometry(new Rect(0, 0, 16, 16)), Brush = Brushes.Transparent });
                // A 2-unit SteelBlue stroke: radius 6 plus half the pen width keeps the arc within
                // 1 to 15 of the 16-unit square.
                group.Children.Add(new GeometryDrawing { Geometry = geometry, Pen = new Pen(Brushes.SteelBlue, 2) });
                // Frames are appended in angle order, which sets the direction of the spin.
                animation.Images.Add(new DrawingImage(group));
            }
            return animation;
        }

        /// <summary>A small button that deletes the item it stands beside, through the item's DeleteItem command.</summary>
        public static object CreateComboBoxTemplate(IServiceProvider serviceProvider)
        {
            // The template builds a new button for every item and ignores the item parameter,
            // relying on the binding's data context instead.
            return new FuncDataTemplate<object>((item, nameScope) =>
            {
                // The transparent background and zero border leave only the content visible;
                // padding is 3 on the left and right and none above or below.
                var button = new Button { Content = "\u2715", Padding = new Thickness(3, 0, 3, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
                // A path binding against the item as data context: the item must expose
                // DeleteCommand, or the binding finds nothing to set as the button's command.
                button.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
                return button;
            });
        }
    }

    /// <summary>The settings group box theme, as Controls/Specialized/SettingsGroupBox.axaml defines it.</summary>
    private static class SettingsGroupBoxThemeFactories
    {
        /// <summary>
        /// Loads the settings group box document anew on each call and returns its entry keyed by
        /// the SettingsGroupBox type.
        /// </summary>
        public static object CreateSettingsGroupBoxTheme(IServiceProvider serviceProvider)
        {
            // The cast throws if the loaded document's root is not a ResourceDictionary.
            var resources = (ResourceDictionary)Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(new Uri("avares://DravidorPortableGUI/Controls/Specialized/SettingsGroupBox.axaml"));
            return resources[typeof(SettingsGroupBox)];
        }
    }

    /// <summary>The string list editing template, as Lists/ListEditorTemplates.axaml defines it.</summary>
    private static class ListEditorStringResourcesUri
    {
        public static object CreateDataTemplate(IServiceProvider serviceProvider)
        {
            // Creates a ListEditorTemplates instance and returns the first IDataTemplate among its
            // values; First throws InvalidOperationException if there is none, and the order of
            // Values decides which template is picked when there are several.
            return new Dravidor.GUI.Portable.Lists.ListEditorTemplates().Values.OfType<IDataTemplate>().First();
        }
    }

    // The namespace maps each hand-built dictionary passes to its build context; the prefixes are
    // the same for all of them.
    internal class CommonNamespaceProvider : XmlNamespaceProvider { }
    /// <summary>
    /// These subclasses add nothing. Because Instance is a static field declared on
    /// XmlNamespaceProvider, reading ConstantsNamespaceProvider.Instance, or any sibling's
    /// Instance, gives the one shared XmlNamespaceProvider object, not an instance of the subclass.
    /// </summary>
    internal class ConstantsNamespaceProvider : XmlNamespaceProvider { }
    internal class ConvertersNamespaceProvider : XmlNamespaceProvider { }
    internal class SettingsGroupBoxResourcesUri : XmlNamespaceProvider { }
    internal class EmptyXmlNamespaceProvider : XmlNamespaceProvider { }
}
#pragma warning restore 1591
