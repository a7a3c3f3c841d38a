/*
 * Builds the OpenOCD debug settings panel entirely in code: a 25-row grid of labels, selectors,
 * check boxes and text boxes, all bound to the control's Editor object through the root grid's
 * DataContext. InitializeComponent registers resources first, then creates each row, wiring
 * visibility to Editor flags such as IsPortableMode or ShowNonKernelSettings. Helpers place
 * controls in grid cells, resolve margins and converters by resource key, and load icons from
 * packaged assets. Item templates for the interface, device, core, configuration and programming
 * lists are built on demand through FuncDataTemplate. Click handlers open help pages or forward to
 * browse and reset handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using BSPEngine;
using OpenOCDPackage.GUI.Model;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.ComboBoxes;
using Dravidor.GUI.Portable.Controls.Text;
using Dravidor.GUI.Portable.FilesAndLists;
using static OpenOCDPackage.OpenOCDUtils;
using Avalonia.Media;
using HyperlinkButton = Dravidor.GUI.Portable.Controls.Basic.HyperlinkButton;
using System.ComponentModel;
using System.Xml.Serialization;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dravidor.GUI.Portable.Controls.RuleBased;


namespace OpenOCDPackage.GUI
{
    public partial class PortableOpenOCDSettingsControl : UserControl, ICustomDebugMethodConfigurator2, ICustomDebugMethodConfigurator
    {
        public ProjectDebugContext ProjectDebugContext;
        public OpenOCDPackage.Deployment Deployment;
        OpenOCDSettings Settings => Editor.Settings;
        public PortableOpenOCDSettingsControl ()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Base for resolving relative asset paths, so names like "Icons/OpenOCDPackage/help16.png"
        /// load from this assembly's packaged resources.
        /// </summary>
        static readonly Uri LayoutBaseUri = new Uri("avares://OpenOCDPackage/GUI/PortableOpenOCDSettingsControl.axaml");

        static Bitmap LoadBitmap(string path)
        {
            // Absolute avares URIs are used as given; relative paths are resolved against
            // LayoutBaseUri.
            return new Bitmap(AssetLoader.Open(new Uri(path, UriKind.RelativeOrAbsolute), LayoutBaseUri));
        }

        static Image LoadIcon(string path)
        {
            return new Image { Width = 16, Height = 16, Source = LoadBitmap(path) };
        }

        /// <summary>
        /// Searches this control and its ancestors first, then application-wide resources; returns
        /// null if neither holds the key.
        /// </summary>
        object FindLayoutResource(string key)
        {
            if (this.TryFindResource(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.TryFindResource(key, out value))
                return value;
            return null;
        }

        /// <summary>
        /// A missing key or a value of another type gives a zero Thickness, so the control still
        /// lays out without a margin.
        /// </summary>
        Thickness LayoutMargin(string key) => FindLayoutResource(key) is Thickness margin ? margin : default;

        /// <summary>
        /// Returns null when the key is absent or not a converter, and the binding then passes
        /// values through unconverted.
        /// </summary>
        IValueConverter LayoutConverter(string key) => FindLayoutResource(key) as IValueConverter;

        /// <summary>
        /// Column span is set only when it differs from 1, so controls keep the grid's default span
        /// otherwise.
        /// </summary>
        static T Place<T>(T control, int row, int column, int columnSpan = 1) where T : Control
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            if (columnSpan != 1)
                Grid.SetColumnSpan(control, columnSpan);
            return control;
        }

        /// <summary>
        /// Binds to a property of the enclosing PortableOpenOCDSettingsControl itself rather than
        /// to the inherited DataContext.
        /// </summary>
        static Binding AncestorBinding(string path)
        {
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PortableOpenOCDSettingsControl) }
            };
        }

        /// <summary>
        /// Resources must be registered before any control is built, because LayoutMargin,
        /// LayoutConverter and the entry templates look them up by key during construction. The
        /// final name scope is attached and completed only after all children exist, so the name
        /// registered in it can be found.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();
            Resources.MergedDictionaries.Add(new ResourceInclude(LayoutBaseUri) { Source = new Uri("avares://DravidorPortableGUI/Resources/CommonResources.axaml") });
            Resources.Add("SubSettingMargin", new Thickness(10, 0, 5, 0));
            Resources.Add("OpenOCDEntryIconRules", CreateEntryIconRules());

            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", 24)) + ",*"),
            };
            Content = root;
            root.Bind(DataContextProperty, AncestorBinding("Editor"));

            var executableLabel = new TextBlock { Text = "OpenOCD executable:", VerticalAlignment = VerticalAlignment.Center };
            executableLabel.Bind(IsVisibleProperty, new Binding("IsPortableMode"));
            root.Children.Add(executableLabel);

            var executableGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            executableGrid.Bind(IsVisibleProperty, new Binding("IsPortableMode"));
            root.Children.Add(Place(executableGrid, 0, 1));

            var binaryPath = new EditableComboBox();
            binaryPath.Bind(EditableComboBox.TextProperty, new Binding("OpenOCDBinaryPath") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            binaryPath.Bind(EditableComboBox.IsDropDownOpenProperty, new Binding("IsBinarySelectionDropdownOpen") { Mode = BindingMode.TwoWay });
            binaryPath.Bind(EditableComboBox.ItemsSourceProperty, new Binding("BinarySuggestions"));
            executableGrid.Children.Add(binaryPath);

            var browseButton = new HoverButton
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0),
                Content = LoadIcon("avares://DravidorPortableGUI/Icons/16x16/Actions/open.png"),
            };
            browseButton.Click += BrowseForOpenOCD_Click;
            executableGrid.Children.Add(Place(browseButton, 0, 1));

            var runAsRoot = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 5, 0),
                Content = new TextBlock { Text = "Run as root" },
            };
            runAsRoot.Bind(ToggleButton.IsCheckedProperty, new Binding("RunAsRoot"));
            runAsRoot.Bind(IsVisibleProperty, new Binding("CanRunAsRoot"));
            executableGrid.Children.Add(Place(runAsRoot, 0, 2));

            var scriptDirLabel = new TextBlock { Text = "Script directory:", VerticalAlignment = VerticalAlignment.Center };
            scriptDirLabel.Bind(IsVisibleProperty, new Binding("IsPortableMode"));
            root.Children.Add(Place(scriptDirLabel, 1, 0));

            var scriptDir = new FolderSelector { Margin = LayoutMargin("BasicMargin") };
            scriptDir.Bind(FolderSelector.TextProperty, new Binding("LocalScriptDir"));
            scriptDir.Bind(IsVisibleProperty, new Binding("IsPortableMode"));
            root.Children.Add(Place(scriptDir, 1, 1));

            var interfaceLabel = new TextBlock { Text = "JTAG/SWD programmer:" };
            interfaceLabel.Bind(IsVisibleProperty, new Binding("ShowInterfaceSelector"));
            root.Children.Add(Place(interfaceLabel, 2, 0));

            var interfaceSelector = new AdvancedComboBox
            {
                Margin = LayoutMargin("BasicMargin"),
                PopupHeader = BuildFilterBox("Interface.Filter"),
                PopupFooter = BuildScriptPopupFooter(true, false),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateEntryItemTemplate()),
                SelectionBoxItemTemplate = new FuncDataTemplate<object>((_, _) => CreateEntryTemplate()),
            };
            interfaceSelector.Bind(AdvancedComboBox.UnfilteredItemsSourceProperty, new Binding("Interface.Items"));
            interfaceSelector.Bind(AdvancedComboBox.TextFilterProperty, new Binding("Interface.Filter"));
            interfaceSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Interface.SelectedItem"));
            interfaceSelector.Bind(IsVisibleProperty, new Binding("ShowInterfaceSelector"));
            root.Children.Add(Place(interfaceSelector, 2, 1));

            var explicitFrequency = new CheckBox
            {
                Name = "cbExplicitFrequency",
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = LayoutMargin("SubSettingMargin"),
                Content = new TextBlock { Text = "Set JTAG/SWD frequency to:" },
            };
            explicitFrequency.Bind(ToggleButton.IsCheckedProperty, new Binding("ExplicitFrequencyEnabled"));
            explicitFrequency.Bind(IsVisibleProperty, new Binding("ShowExplicitFrequency"));
            nameScope.Register("cbExplicitFrequency", explicitFrequency);
            root.Children.Add(Place(explicitFrequency, 3, 0));

            var explicitFrequencyGrid = new Grid { Margin = LayoutMargin("BasicMargin"), ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            explicitFrequencyGrid.Bind(IsVisibleProperty, new Binding("ShowExplicitFrequency"));
            root.Children.Add(Place(explicitFrequencyGrid, 3, 1));

            var explicitFrequencyValue = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
            explicitFrequencyValue.Bind(TextBox.TextProperty, new Binding("ExplicitFrequencyValue"));
            explicitFrequencyValue.Bind(IsEnabledProperty, new Binding("IsChecked") { Source = explicitFrequency, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            explicitFrequencyGrid.Children.Add(explicitFrequencyValue);
            explicitFrequencyGrid.Children.Add(Place(new TextBlock { Text = "KHz" }, 0, 1));

            root.Children.Add(Place(new TextBlock { Text = "Debugged device:" }, 4, 0));

            var deviceSelector = new AdvancedComboBox
            {
                Margin = LayoutMargin("BasicMargin"),
                PopupHeader = BuildFilterBox("Device.Filter"),
                PopupFooter = BuildScriptPopupFooter(false, true),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateEntryItemTemplate()),
                SelectionBoxItemTemplate = new FuncDataTemplate<object>((_, _) => CreateEntryTemplate()),
            };
            deviceSelector.Bind(AdvancedComboBox.TextFilterProperty, new Binding("Device.Filter"));
            deviceSelector.Bind(AdvancedComboBox.UnfilteredItemsSourceProperty, new Binding("Device.Items"));
            deviceSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Device.SelectedItem"));
            root.Children.Add(Place(deviceSelector, 4, 1));

            var coreLabel = new TextBlock { Text = "Debugged core:" };
            coreLabel.Bind(IsVisibleProperty, new Binding("ShowCoreSelector"));
            root.Children.Add(Place(coreLabel, 5, 0));

            var coreList = new ListBox { Margin = LayoutMargin("BasicMargin") };
            coreList.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedCoreIndex"));
            coreList.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableCores"));
            coreList.Bind(IsVisibleProperty, new Binding("ShowCoreSelector"));
            root.Children.Add(Place(coreList, 5, 1));

            var jtagHelp = new HyperlinkButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(5),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        BuildHintIcon(new Thickness(0, 0, 5, 0)),
                        new TextBlock { Text = "Display JTAG setup instructions" },
                    }
                },
            };
            jtagHelp.Click += ShowJTAGHelp;
            jtagHelp.Bind(IsVisibleProperty, new Binding("Device.SelectedItem.Entry.JTAGHelpURL") { Converter = LayoutConverter("TrueWhenNotNull") });
            root.Children.Add(Place(jtagHelp, 5, 1));

            var tutorialLink = new HyperlinkButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = "tutorial",
                VerticalAlignment = VerticalAlignment.Center,
            };
            tutorialLink.Click += OpenMulticoreTutorial_Click;

            var multicoreHint = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 5, 5, 5),
                Children =
                {
                    BuildHintIcon(new Thickness(0, 2, 0, 0)),
                    new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0), Text = "Use 2 Visual Studio instances to debug both cores at the same time (" },
                    tutorialLink,
                    new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0), Text = ")" },
                }
            };
            multicoreHint.Bind(IsVisibleProperty, new Binding("ShowCoreSelector"));
            root.Children.Add(Place(multicoreHint, 6, 0, 2));

            var configValues = new ItemsControl { ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateCheckBoxTemplate()) };
            configValues.Bind(ItemsControl.ItemsSourceProperty, new Binding("EditableTargetScript.VisibleConfigValues"));
            root.Children.Add(Place(configValues, 7, 0, 2));

            var connectUnderReset = new CheckBox
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = LayoutMargin("SubSettingMargin"),
                Content = new TextBlock { Text = "Connect under reset (required if the firmware enters sleep state)" },
            };
            connectUnderReset.Bind(ToggleButton.IsCheckedProperty, new Binding("ConnectUnderReset"));
            connectUnderReset.Bind(IsVisibleProperty, new Binding("ShowResetSettings"));
            root.Children.Add(Place(connectUnderReset, 8, 0, 2));

            AddFrequencyRow(root, 9, "SWD/JTAG Frequency (normal):", "ShowPrimaryFrequency", "NormalScriptFrequency", "NormalFrequencyIsBold", ResetNormalFrequency_Click);
            AddFrequencyRow(root, 10, "SWD/JTAG Frequency (boosted): ", "ShowSecondaryFrequency", "BoostedScriptFrequency", "BoostedFrequencyIsBold", ResetBoostedFrequency_Click);

            root.Children.Add(Place(new TextBlock { Text = "Debug protocol:" }, 12, 0));

            var protocolGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            root.Children.Add(Place(protocolGrid, 12, 1));

            var transports = new AdvancedListBox { Orientation = AdvancedListBoxOrientation.Horizontal };
            transports.Bind(ItemsControl.ItemsSourceProperty, new Binding("AllTransports"));
            transports.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Transport"));
            protocolGrid.Children.Add(transports);

            var protocolHelp = new HyperlinkButton
            {
                Margin = new Thickness(3, 0, 0, 0),
                Content = LoadIcon("Icons/OpenOCDPackage/help16.png"),
            };
            protocolHelp.Click += ProtocolHelp_Click;
            protocolGrid.Children.Add(Place(protocolHelp, 0, 1));

            var commandLineReset = new CheckBox
            {
                Margin = new Thickness(5, 2, 0, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new TextBlock { Text = "Issue an explicit reset command via command line" },
            };
            commandLineReset.Bind(ToggleButton.IsCheckedProperty, new Binding("CommandLineReset"));
            commandLineReset.Bind(IsVisibleProperty, new Binding("ShowCommandLineReset"));
            root.Children.Add(Place(commandLineReset, 13, 0, 2));

            var programLabel = new TextBlock { Text = "Program FLASH memory:" };
            programLabel.Bind(IsVisibleProperty, new Binding("ShowNonKernelSettings"));
            root.Children.Add(Place(programLabel, 16, 0));

            var programMode = new AdvancedListBox { Margin = LayoutMargin("BasicMargin"), Orientation = AdvancedListBoxOrientation.Horizontal, ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateTriStateOptionTemplate()) };
            programMode.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("ProgramMode"));
            programMode.Bind(ItemsControl.ItemsSourceProperty, new Binding("ProgramMode") { Converter = LayoutConverter("EnumValueFetcher") });
            programMode.Bind(IsVisibleProperty, new Binding("ShowNonKernelSettings"));
            root.Children.Add(Place(programMode, 16, 1));

            var externalToolLabel = new TextBlock { Text = "Program FLASH using:" };
            externalToolLabel.Bind(IsVisibleProperty, new Binding("ShowExternalFLASHMode"));
            root.Children.Add(Place(externalToolLabel, 17, 0));

            var externalTool = new ListBox
            {
                Margin = LayoutMargin("BasicMargin"),
                ItemsSource = FindLayoutResource("FalseTrue") as System.Collections.IEnumerable,
                ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateProgrammingOptionTemplate()),
            };
            externalTool.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("ProgramUsingExternalTool"));
            externalTool.Bind(IsVisibleProperty, new Binding("ShowExternalFLASHMode"));
            root.Children.Add(Place(externalTool, 17, 1));

            var externalHintText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0) };
            externalHintText.Bind(TextBlock.TextProperty, new Binding("ExternallyProgrammableProjectDebugContext.ExternalProgrammingOptionHint"));
            var externalHint = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(5, 0, 0, 0),
                Children =
                {
                    BuildHintIcon(new Thickness(0, 2, 0, 0)),
                    externalHintText,
                }
            };
            externalHint.Bind(IsVisibleProperty, new Binding("ShowExternalFLASHMode"));
            root.Children.Add(Place(externalHint, 18, 1));

            var resetLabel = new TextBlock { Text = "Reset device:" };
            resetLabel.Bind(IsVisibleProperty, new Binding("ShowNonKernelSettings"));
            root.Children.Add(Place(resetLabel, 19, 0));

            var resetBefore = new CheckBox
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
                Content = new TextBlock { Text = "Before programming", Margin = new Thickness(0) },
            };
            resetBefore.Bind(ToggleButton.IsCheckedProperty, new Binding("ResetBeforeProgramming"));
            var resetAfter = new CheckBox
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0),
                Content = new TextBlock { Text = "After programming", Margin = new Thickness(0) },
            };
            resetAfter.Bind(ToggleButton.IsCheckedProperty, new Binding("ResetAfterProgramming"));
            var resetPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = LayoutMargin("BasicMargin"),
                Children = { resetBefore, resetAfter },
            };
            resetPanel.Bind(IsVisibleProperty, new Binding("ShowNonKernelSettings"));
            root.Children.Add(Place(resetPanel, 19, 1));

            root.Children.Add(Place(new Expander { Header = "Advanced Settings", Content = BuildAdvancedSettings() }, 24, 0, 2));

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Two-way link between the popup's search box and the Interface or Device filter text;
        /// auto-focus makes typing filter at once when the popup opens.
        /// </summary>
        Control BuildFilterBox(string filterPath)
        {
            var filterBox = new BasicFilterBox { Margin = new Thickness(0) };
            filterBox.Bind(BasicFilterBox.TextProperty, new Binding(filterPath));
            AdvancedFocusManager.SetAutoFocusMode(filterBox, AutoFocusMode.WhenVisible);
            return filterBox;
        }

        /// <summary>
        /// Shared bulb icon for the hint rows; the caller chooses the margin so it lines up with
        /// the neighbouring text.
        /// </summary>
        static Image BuildHintIcon(Thickness margin)
        {
            var icon = LoadIcon("Icons/OpenOCDPackage/bulb16.png");
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.Margin = margin;
            return icon;
        }

        /// <summary>
        /// The interface selector calls this with (true, false) and the device selector with
        /// (false, true); the reset flag also picks whether the footer's DataContext is Device or
        /// Interface, so every binding below resolves against that sub-model.
        /// </summary>
        Control BuildScriptPopupFooter(bool centerBrowseButton, bool withResetButton)
        {
            // A third Auto column is added only when the reset button is present.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(withResetButton ? "*,Auto,Auto" : "*,Auto") };
            grid.Bind(DataContextProperty, new Binding(withResetButton ? "Device" : "Interface"));

            var showScripts = new CheckBox
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5),
                Content = "Show raw OpenOCD scripts",
            };
            // The check box shares column 0 with the error label below.
            showScripts.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowScripts"));
            // TrueWhenNull keeps this check box visible only while Editor.PortableLocationError is
            // null, so an error message takes its place.
            showScripts.Bind(IsVisibleProperty, new Binding("Editor.PortableLocationError") { Converter = LayoutConverter("TrueWhenNull") });
            grid.Children.Add(Place(showScripts, 0, 0));

            // Shows PortableLocationError text next to a warning icon.
            var locationError = new IconLabel
            {
                Image = LoadBitmap("Icons/OpenOCDPackage/excl16.png"),
                Margin = LayoutMargin("BasicMargin"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            locationError.Bind(IconLabel.TextProperty, new Binding("Editor.PortableLocationError"));
            grid.Children.Add(locationError);

            var browseButton = new HyperlinkButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 5, 5),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        LoadIcon("Icons/OpenOCDPackage/open16.png"),
                        new TextBlock { Text = "Browse...", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) },
                    }
                },
            };
            // Only the interface footer centres the browse link vertically; the device footer
            // keeps the default alignment.
            if (centerBrowseButton)
                browseButton.VerticalAlignment = VerticalAlignment.Center;
            browseButton.Click += SelectScriptManually;
            grid.Children.Add(Place(browseButton, 0, 1));

            if (withResetButton)
            {
                var resetButton = new HyperlinkButton
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 5, 5),
                    Content = LoadIcon("Icons/OpenOCDPackage/reset16.png"),
                };
                // Present only in the device footer, so there is no reset action for the interface
                // selection.
                resetButton.Click += ResetToDefaultDevice;
                ToolTip.SetTip(resetButton, "Reset to auto-detected device");
                grid.Children.Add(Place(resetButton, 0, 2));
            }

            return new BorderWithRole { Role = BorderRole.PopupFooter, Content = grid };
        }

        /// <summary>
        /// Adds one frequency row: the label goes in column 0 and a grid with the value, reset link
        /// and "KHz" unit goes in column 1; all of it is hidden together through visibilityPath.
        /// </summary>
        void AddFrequencyRow(Grid root, int row, string label, string visibilityPath, string valuePath, string boldPath, EventHandler<Avalonia.Interactivity.RoutedEventArgs> resetHandler)
        {
            var labelBlock = new TextBlock { Text = label, Margin = LayoutMargin("SubSettingMargin") };
            labelBlock.Bind(IsVisibleProperty, new Binding(visibilityPath));
            root.Children.Add(Place(labelBlock, row, 0));

            var grid = new Grid { Margin = LayoutMargin("BasicMargin"), ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            grid.Bind(IsVisibleProperty, new Binding(visibilityPath));
            root.Children.Add(Place(grid, row, 1));

            var value = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
            // PropertyChanged pushes every keystroke to the model, not just on focus loss.
            value.Bind(TextBox.TextProperty, new Binding(valuePath) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // BoldWhenTrue turns the boolean at boldPath into a font weight, so the field turns
            // bold when that flag is set.
            value.Bind(TemplatedControl.FontWeightProperty, new Binding(boldPath) { Converter = LayoutConverter("BoldWhenTrue") });
            grid.Children.Add(Place(value, 0, 0));

            grid.Children.Add(Place(new TextBlock { Text = "KHz" }, 0, 2));

            // The reset link sits in column 1, between the value and the unit in column 2.
            var resetButton = new HyperlinkButton { Content = LoadIcon("Icons/OpenOCDPackage/clear16.png") };
            resetButton.Click += resetHandler;
            grid.Children.Add(Place(resetButton, 0, 1));
        }

        /// <summary>
        /// Two equal columns hold the command line and the GDB startup commands; the fourth row has
        /// a minimum height of 80 so both text boxes stay usable when empty.
        /// </summary>
        Control BuildAdvancedSettings()
        {
            var grid = new Grid
            {
                MinHeight = 80,
                Margin = new Thickness(20, 0, 5, 5),
                ColumnDefinitions = new ColumnDefinitions("*,*"),
            };
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.RowDefinitions.Add(new RowDefinition { MinHeight = 80 });

            var verboseOutput = new CheckBox
            {
                Margin = new Thickness(5, 2, 0, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new TextBlock { Text = "Show debug output from OpenOCD" },
            };
            verboseOutput.Bind(ToggleButton.IsCheckedProperty, new Binding("EnableVerboseOutput"));
            grid.Children.Add(Place(verboseOutput, 0, 0, 2));

            var passSerialNumber = new CheckBox
            {
                Margin = new Thickness(5, 2, 0, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new TextBlock { Text = "Pass the USB serial number to OpenOCD even if just 1 device is present" },
            };
            passSerialNumber.Bind(ToggleButton.IsCheckedProperty, new Binding("AlwaysPassSerialNumber"));
            grid.Children.Add(Place(passSerialNumber, 1, 0, 2));

            grid.Children.Add(Place(new TextBlock { Text = "Command line:", Margin = new Thickness(2) }, 2, 0));

            var commandLine = new TextBox
            {
                Margin = new Thickness(2),
                AcceptsReturn = false,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
            };
            // LostFocus delays updating the model until editing finishes, unlike the frequency
            // fields.
            commandLine.Bind(TextBox.TextProperty, new Binding("CommandLine") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            // MaxWidth follows the control's own width, passed through LengthTransformer with
            // parameter "/2", so the wrapping text box cannot widen its column to fit a long line.
            var maxWidthBinding = AncestorBinding("ActualWidth");
            maxWidthBinding.Converter = LayoutConverter("LengthTransformer");
            maxWidthBinding.ConverterParameter = "/2";
            commandLine.Bind(Layoutable.MaxWidthProperty, maxWidthBinding);
            ScrollViewer.SetVerticalScrollBarVisibility(commandLine, ScrollBarVisibility.Auto);
            grid.Children.Add(Place(commandLine, 3, 0));

            grid.Children.Add(Place(new TextBlock { Text = "Startup GDB commands:", Margin = new Thickness(2) }, 2, 1));

            var startupCommands = new TextBox
            {
                Margin = new Thickness(2),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
            };
            // Multi-line with no wrapping; both scroll bars appear only when the text overflows.
            startupCommands.Bind(TextBox.TextProperty, new Binding("StartupCommands") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            ScrollViewer.SetVerticalScrollBarVisibility(startupCommands, ScrollBarVisibility.Auto);
            ScrollViewer.SetHorizontalScrollBarVisibility(startupCommands, ScrollBarVisibility.Auto);
            grid.Children.Add(Place(startupCommands, 3, 1));

            return grid;
        }

        /// <summary>
        /// A device-specific help URL is tried first; if starting it throws, the error is discarded
        /// and the generic pages below are used instead.
        /// </summary>
        private void ShowJTAGHelp(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var specifiedHelpURL = Editor.Device?.SelectedItem?.Entry?.JTAGHelpURL;
            if (specifiedHelpURL != null)
                try { Process.Start(new ProcessStartInfo { FileName = specifiedHelpURL, UseShellExecute = true }); return; }
                catch { };

            // Stops here when ShowOpenOCDWarning returns false.
            if (!this.ShowOpenOCDWarning())
                return;

            // Picks the SWD pin page for the SWD transport and the general connection page for any
            // other transport.
            if (Editor.Transport == OpenOCDTransport.SWD)
                Process.Start(new ProcessStartInfo { FileName = "https://openocd.org/doc/html/Debug-Adapter-Hardware.html#SWD-Pins", UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo { FileName = "https://openocd.org/doc/html/Debug-Adapter-Hardware.html#Connecting-target-system", UseShellExecute = true });
        }

        /// <summary>
        /// Maps each entry's Icon value (Interface, Device, Script, Error) to a 16-pixel image;
        /// stored under "OpenOCDEntryIconRules" for the entry templates.
        /// </summary>
        EnumRuleCollection CreateEntryIconRules()
        {
            var rules = new EnumRuleCollection();
            rules.Add(new PresentationRule { Value = "Interface", Image = LoadBitmap("Icons/OpenOCDPackage/usb16.png") });
            rules.Add(new PresentationRule { Value = "Device", Image = LoadBitmap("Icons/OpenOCDPackage/chip16.png") });
            rules.Add(new PresentationRule { Value = "Script", Image = LoadBitmap("Icons/OpenOCDPackage/script16.png") });
            rules.Add(new PresentationRule { Value = "Error", Image = LoadBitmap("Icons/OpenOCDPackage/excl16.png") });
            return rules;
        }

        /// <summary>
        /// Layout for the selected entry in the closed combo box: the entry's text with its
        /// rule-based icon, followed by a faded ScriptHint.
        /// </summary>
        Control CreateEntryTemplate()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var label = new RuleBasedLabel();
            panel.Children.Add(label);
            // An empty-path binding displays the entry object itself as the label text.
            label.Bind(RuleBasedLabel.TextProperty, new Binding());
            BindingAssignments.BindValue(label, new Binding("Icon"));
            // FindResource works here because the templates run when items render, after
            // InitializeComponent has added the rules.
            BindingAssignments.ApplyRules(label, this.FindResource("OpenOCDEntryIconRules"));
            label.ImageSize = 16;

            var hint = new TextBlock();
            panel.Children.Add(hint);
            hint.Bind(TextBlock.TextProperty, new Binding("ScriptHint"));
            hint.Opacity = 0.5;
            hint.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(hint, 2);

            return panel;
        }

        /// <summary>
        /// Layout for each entry in the drop-down list; it uses the same icon rules and dimmed
        /// script hint as the closed view.
        /// </summary>
        Control CreateEntryItemTemplate()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var label = new RuleBasedLabel();
            panel.Children.Add(label);
            label.Bind(RuleBasedLabel.TextProperty, new Binding());
            BindingAssignments.BindValue(label, new Binding("Icon"));
            BindingAssignments.ApplyRules(label, this.FindResource("OpenOCDEntryIconRules"));
            label.ImageSize = 16;

            var hint = new TextBlock();
            panel.Children.Add(hint);
            hint.Bind(TextBlock.TextProperty, new Binding("ScriptHint"));
            hint.Opacity = 0.5;
            hint.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(hint, 2);

            return panel;
        }

        /// <summary>
        /// Each item in EditableTargetScript.VisibleConfigValues becomes a check box bound two-way
        /// to its Value, labelled by its Description.
        /// </summary>
        Control CreateCheckBoxTemplate()
        {
            var checkBox = new CheckBox();
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Value"));
            checkBox.Margin = new Thickness(10, 2, 10, 2);

            var description = new TextBlock();
            checkBox.Content = description;
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Margin = new Thickness(5, 0, 5, 0);

            return checkBox;
        }

        /// <summary>
        /// Gives each ProgramMode enum value a caption and icon, for example Auto shows "If rebuilt
        /// since last load".
        /// </summary>
        Control CreateTriStateOptionTemplate()
        {
            var label = new RuleBasedLabel();
            BindingAssignments.BindValue(label, new Binding());

            var rules = new EnumRuleCollection();
            rules.Add(new PresentationRule { Value = "Enabled", Text = "Always", Image = LoadBitmap("Icons/OpenOCDPackage/check16.png") });
            rules.Add(new PresentationRule { Value = "Disabled", Text = "Never", Image = LoadBitmap("Icons/OpenOCDPackage/clear16.png") });
            rules.Add(new PresentationRule { Value = "Auto", Text = "If rebuilt since last load", Image = LoadBitmap("avares://DravidorPortableGUI/Icons/16x16/wizard.png") });
            label.Rules = rules;

            return label;
        }

        /// <summary>
        /// Items come from the "FalseTrue" resource, so each item is bound as a boolean.
        /// </summary>
        Control CreateProgrammingOptionTemplate()
        {
            var grid = new Grid();

            var optionName = new TextBlock();
            grid.Children.Add(optionName);
            optionName.Bind(TextBlock.TextProperty, new Binding("Editor.ExternallyProgrammableProjectDebugContext.ExternalProgrammingOptionName")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PortableOpenOCDSettingsControl) }
            });
            // The external tool's name shows only for the true item.
            optionName.Bind(Visual.IsVisibleProperty, new Binding());

            var defaultName = new TextBlock();
            grid.Children.Add(defaultName);
            defaultName.Text = "OpenOCD (via JTAG)";
            // "!" negates the item, so this fixed label shows only for the false item, the
            // built-in OpenOCD programming.
            defaultName.Bind(Visual.IsVisibleProperty, new Binding("!"));

            return grid;
        }
    }
}
