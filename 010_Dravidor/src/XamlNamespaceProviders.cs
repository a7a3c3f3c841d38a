using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Dravidor.GUI.Portable.Controls;

[EditorBrowsable(EditorBrowsableState.Never)]
public partial class XamlNamespaceProviders
{
    /// <summary>
    /// Fills an existing dictionary with the shared resources and merges in the constants and
    /// converters dictionaries. The method is unsafe because each deferred entry takes a static
    /// method's address as a function pointer. That method must be static and take an
    /// IServiceProvider and return object, or the cast will not compile.
    /// </summary>
    public static unsafe void PopulateCommonResources(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        XamlBuildHelpers.XamlContext<ResourceDictionary> context = new XamlBuildHelpers.XamlContext<ResourceDictionary>(serviceProvider, new object[] { CommonNamespaceProvider.Instance }, "avares://BradaVel/Common/Common.axaml");
        // The dictionary passed in becomes the root, so every entry below lands in the caller's
        // instance.
        context.RootObject = resources;
        context.gld2 = resources;
        var root = resources;
        var current = root;
        context.m1w2(current);
        var target = current;
        var merged = current;
        // Constants and converters each get their own child dictionary that is built right away,
        // and both hang off this one. Keys from either file then resolve through this dictionary.
        merged.MergedDictionaries.Add(CreateConstantsResources(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(context)));
        merged.MergedDictionaries.Add(CreateConvertersResources(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(context)));
        // Deferred entries run their factory on first lookup, not here. A bad factory shows up
        // only when "HorizontalItemsPanel" is first requested.
        target.AddDeferred("HorizontalItemsPanel", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&CommonResources.CreateItemsPanel, context));
        context.ihp();
        context.rcs2.Complete();
    }

    /// <summary>
    /// Creates a fresh dictionary, so each call gets its own resource instances. Calling Populate
    /// twice on one dictionary would add the same keys again, and Add rejects a key that is already
    /// present.
    /// </summary>
    public static ResourceDictionary CreateCommonResources(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateCommonResources(serviceProvider, resources);
        return resources;
    }

    /// <summary>
    /// Builds the shared constants: margins, font settings, boolean lists and a few deferred
    /// templates.
    /// </summary>
    public static unsafe void PopulateConstantsResources(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        XamlBuildHelpers.XamlContext<ResourceDictionary> context = new XamlBuildHelpers.XamlContext<ResourceDictionary>(serviceProvider, new object[] { ConstantsNamespaceProvider.Instance }, "avares://BradaVel/Common/Constants.axaml");
        context.RootObject = resources;
        context.gld2 = resources;
        var root = resources;
        var current = root;
        context.m1w2(current);
        var target = current;
        // Reserves room for exactly the ten entries added below. If the dictionary already holds 5
        // keys, capacity becomes 15. Keep the number in step when adding or removing keys.
        if ((object)(current as ResourceDictionary) != null)
        {
            ((ResourceDictionary)current).EnsureCapacity(((ResourceDictionary)current).Count + 10);
        }

        // The two boolean lists are built on first lookup. Each dictionary that is populated gets
        // its own copy.
        target.AddDeferred("TrueFalse", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConstantsFactories.CreateBooleanList, context));
        target.AddDeferred("FalseTrue", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConstantsFactories.CreateReversedBooleanList, context));
        // Thickness takes left, top, right, bottom. 5, 2, 5, 2 adds 10 across and 4 down to a
        // control's size. BasicMargin and ControlMargin hold the same value but are separate keys,
        // so either can change without touching the other.
        target.Add("BasicMargin", new Thickness(5d, 2d, 5d, 2d));
        target.Add("ControlMargin", new Thickness(5d, 2d, 5d, 2d));
        // Stored as a double because FontSize is a double property.
        target.Add("LargeFontSize", 18d);
        target.Add("LargeFontWeight", FontWeight.Normal);
        // The left-only indent of 60 shifts a whole subcategory right without changing its
        // vertical spacing.
        target.Add("SubcategoryMargin", new Thickness(60d, 0d, 0d, 0d));
        // A 25 left indent with the same 2 top and bottom as BasicMargin keeps sub-settings on the
        // same vertical rhythm as their parent rows.
        target.Add("SubSettingMargin", new Thickness(25d, 2d, 0d, 2d));
        target.AddDeferred("ProgressIcons", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConstantsFactories.CreateProgressAnimation, context));
        target.AddDeferred("DeleteItemButton", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConstantsFactories.CreateComboBoxTemplate, context));
        context.ihp();
        context.rcs2.Complete();
    }

    public static ResourceDictionary CreateConstantsResources(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateConstantsResources(serviceProvider, resources);
        return resources;
    }

    /// <summary>
    /// Registers every converter and converter template under the key used by markup. All entries
    /// are deferred, so no converter is created until a binding looks it up.
    /// </summary>
    public static unsafe void PopulateConvertersResources(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        XamlBuildHelpers.XamlContext<ResourceDictionary> context = new XamlBuildHelpers.XamlContext<ResourceDictionary>(serviceProvider, new object[] { ConvertersNamespaceProvider.Instance }, "avares://BradaVel/Converters/Converters.axaml");
        context.RootObject = resources;
        context.gld2 = resources;
        var root = resources;
        var current = root;
        context.m1w2(current);
        var target = current;
        // Reserves room for exactly the 39 entries below. Adding or removing a key without
        // changing 39 only affects how much space is reserved, not correctness.
        if ((object)(current as ResourceDictionary) != null)
        {
            ((ResourceDictionary)current).EnsureCapacity(((ResourceDictionary)current).Count + 39);
        }

        // A key that is renamed here must also be renamed in every markup reference. Lookup is by
        // exact string, and a missing key surfaces only at runtime.
        target.AddDeferred("EnumValueConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateEnumValueConverter, context));
        target.AddDeferred("EnumValueFetcher", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateEnumValueFetcher, context));
        target.AddDeferred("EnumValueConverterTemplate", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateConverterTemplate, context));
        target.AddDeferred("VisibleWhenTrue", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateVisibleWhenTrueConverter, context));
        target.AddDeferred("VisibleWhenFalse", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateVisibleWhenFalseConverter, context));
        target.AddDeferred("VisibleWhenTrueOtherwiseHidden", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateCollapsedVisibilityConverter, context));
        target.AddDeferred("VisibleWhenFalseOtherwiseHidden", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateBoolToVisibility, context));
        target.AddDeferred("VisibleWhenAllMatch", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateMultiVisibility, context));
        target.AddDeferred("VisibleWhenFirstOrAllOthersMatch", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateMultiVisibilityFirstOrAllOthersMatch, context));
        target.AddDeferred("VisibleWhenFirstAndAnyOthersMatch", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateMultiVisibilityFirstAndAnyOthersMatch, context));
        target.AddDeferred("VisibleWhenNull", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateObjectToVisibilityWhenNull, context));
        target.AddDeferred("VisibleWhenNotNull", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateObjectToVisibilityWhenNotNull, context));
        target.AddDeferred("VisibleWhenEquals", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToVisibility, context));
        target.AddDeferred("VisibleWhenNotEquals", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToVisibilityInverted, context));
        target.AddDeferred("VisibleWhenEqualsAny", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToVisibilityList, context));
        target.AddDeferred("TransparentWhenFalse", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateBoolToOpacity, context));
        target.AddDeferred("TransparentWhenTrue", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateBoolToOpacityInverted, context));
        target.AddDeferred("TransparentWhenNull", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateObjectToOpacity, context));
        target.AddDeferred("TrueWhenNull", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateObjectToBoolTrueWhenNull, context));
        target.AddDeferred("TrueWhenNullOrEmpty", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateObjectToBoolTreatEmptyAsNull, context));
        target.AddDeferred("TrueWhenNotNull", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateObjectToBoolFalseWhenNull, context));
        target.AddDeferred("TrueWhenEquals", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToBool, context));
        target.AddDeferred("TrueWhenEqualsAny", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToBoolList, context));
        target.AddDeferred("TrueWhenNotEquals", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToBoolInverted, context));
        target.AddDeferred("HexNumberConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateHexNumber, context));
        target.AddDeferred("HexSizeConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateHexNumberDecimalRounding, context));
        target.AddDeferred("TrueWhenFalse", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateBoolInverter, context));
        target.AddDeferred("BoolToString", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateBoolToText, context));
        target.AddDeferred("ConditionalBrushSelector", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateConditionalBrushSelector, context));
        target.AddDeferred("ConditionalObjectSelector", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateConditionalObjectSelector, context));
        target.AddDeferred("NullBasedObjectSelector", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateConditionalObjectSelectorNullCheck, context));
        target.AddDeferred("VisibleWhenHasNoItems", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateCollectionToVisibilityWhenEmpty, context));
        target.AddDeferred("VisibleWhenHasItems", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateCollectionToVisibilityWhenNotEmpty, context));
        target.AddDeferred("EnumValuePresenter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateEnumValueTemplate, context));
        target.AddDeferred("EnumValueTemplate", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateEnumNameTemplate, context));
        target.AddDeferred("LengthTransformer", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateLengthTransformer, context));
        target.AddDeferred("EnumToBrushConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateEnumToBrush, context));
        target.AddDeferred("BoldWhenEquals", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateStringToFontWeight, context));
        target.AddDeferred("BoldWhenTrue", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ConverterFactories.CreateBoolToFontWeight, context));
        context.ihp();
        context.rcs2.Complete();
    }

    public static ResourceDictionary CreateConvertersResources(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateConvertersResources(serviceProvider, resources);
        return resources;
    }

    /// <summary>
    /// Registers the settings group box theme under the control's type rather than a string. Type
    /// is the key Avalonia uses to find a control's default theme.
    /// </summary>
    public static unsafe void PopulateSettingsGroupBoxTheme(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        XamlBuildHelpers.XamlContext<ResourceDictionary> context = new XamlBuildHelpers.XamlContext<ResourceDictionary>(serviceProvider, new object[] { SettingsGroupBoxResourcesUri.Instance }, "avares://BradaVel/Controls/Specialized/SettingsGroupBox.axaml");
        context.RootObject = resources;
        context.gld2 = resources;
        var root = resources;
        var current = root;
        context.m1w2(current);
        // Deferred, so the theme is built only when the first SettingsGroupBox asks for it.
        current.AddDeferred(typeof(SettingsGroupBox), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&SettingsGroupBoxThemeFactories.CreateSettingsGroupBoxTheme, context));
        context.ihp();
        context.rcs2.Complete();
    }

    public static ResourceDictionary CreateSettingsGroupBoxTheme(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateSettingsGroupBoxTheme(serviceProvider, resources);
        return resources;
    }

    /// <summary>
    /// Registers the single data template used to edit string lists.
    /// </summary>
    public static unsafe void PopulateListEditorTemplates(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        XamlBuildHelpers.XamlContext<ResourceDictionary> context = new XamlBuildHelpers.XamlContext<ResourceDictionary>(serviceProvider, new object[] { EmptyXmlNamespaceProvider.Instance }, "avares://BradaVel/Lists/ListEditorTemplates.axaml");
        context.RootObject = resources;
        context.gld2 = resources;
        var root = resources;
        var current = root;
        context.m1w2(current);
        current.AddDeferred("StringListEditor", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate* <global::System.IServiceProvider, object>)&ListEditorStringResourcesUri.CreateDataTemplate, context));
        context.ihp();
        context.rcs2.Complete();
    }

    public static ResourceDictionary CreateListEditorTemplates(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateListEditorTemplates(serviceProvider, resources);
        return resources;
    }

    /// <summary>
    /// Maps each markup prefix to the CLR namespaces and assemblies searched for a type name
    /// written with that prefix.
    /// </summary>
    internal class XmlNamespaceProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
    {
        private IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> xmlNamespaces;
        public static IAvaloniaXamlIlXmlNamespaceInfoProvider Instance;

        private static AvaloniaXamlIlXmlNamespaceInfo
            CreateNamespaceInfo(string clrNamespace, string assemblyName)
        {
            return new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = clrNamespace, ClrAssemblyName = assemblyName };
        }

        private static IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>
            BuildXmlNamespaces()
        {
            // Capacity 7 matches the seven prefixes added below.
            var namespaces =
                new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>(7);
            // The default prefix lists several assemblies under the same CLR namespace.
            // "Avalonia.Controls", for example, appears for Avalonia.Base,
            // Avalonia.Controls.DataGrid and Avalonia.Controls. An unprefixed type name is
            // therefore looked up across all of them.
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

            // The x, mc and d prefixes are known but map to empty lists, so no CLR type is
            // resolved through them.
            namespaces.Add("x", new AvaloniaXamlIlXmlNamespaceInfo[0]);

            namespaces.Add("mc", new AvaloniaXamlIlXmlNamespaceInfo[0]);

            namespaces.Add("d", new AvaloniaXamlIlXmlNamespaceInfo[0]);

            // Project prefixes point into this assembly. Moving a control to another namespace
            // means updating its entry here and every markup use of the prefix.
            namespaces.Add("SpecializedPortableControls",
                new[] { CreateNamespaceInfo("Dravidor.GUI.Portable.Controls.Specialized", "BradaVel") });

            namespaces.Add("BasicControls", new[] { CreateNamespaceInfo("Dravidor.GUI.Portable.Controls.Basic", "BradaVel") });

            // "local" covers only the advanced editor auxiliary controls, not the whole project.
            namespaces.Add("local",
                new[]
                {
                    CreateNamespaceInfo("Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls", "BradaVel")
                });

            return namespaces;
        }

        public virtual IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>
            XmlNamespaces
        {
            get
            {
                // The map is built on first read and reused afterwards. Every call to
                // BuildXmlNamespaces produces the same content.
                if (this.xmlNamespaces == null)
                {
                    this.xmlNamespaces = BuildXmlNamespaces();
                }

                return this.xmlNamespaces;
            }
        }

        public XmlNamespaceProvider()
        {
        }

        /// <summary>
        /// The static constructor runs before Instance is first read, so the shared instance exists
        /// before any markup lookup uses it.
        /// </summary>
        static XmlNamespaceProvider()
        {
            Instance = new XmlNamespaceProvider();
        }
    }

    internal partial class AdvancedEditorNamespaceProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
    {
        /// <summary>
        /// Same caching shape as XmlNamespaceProvider: the map is held per instance once built.
        /// </summary>
        private IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> cachedXmlNamespaces;
        public static IAvaloniaXamlIlXmlNamespaceInfoProvider AdvancedEditorProvider;

        private static AvaloniaXamlIlXmlNamespaceInfo CreateNamespaceInfo(string clrNamespace, string assemblyName)
        {
            return new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = clrNamespace, ClrAssemblyName = assemblyName };
        }
    }
}
