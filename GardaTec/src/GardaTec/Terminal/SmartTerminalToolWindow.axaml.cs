/*
 * Builds the terminal tool window's whole visual tree in code: a toolbar across the top, a
 * terminal with its command line below it, and a directory-contents pane to the right that a
 * splitter can resize. InitializeComponent sets the resources first, because later converter and
 * margin lookups depend on them. It then binds each control to the window's Model and registers
 * the named controls in a NameScope, which is attached and completed at the end. Static factory
 * methods build the repeated pieces: icons, icon buttons, link buttons, menu items and the two
 * history drop-downs.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.ComboBoxes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Dravidor.GUI.Portable.AdvancedEditor;
using HyperlinkButton = Dravidor.GUI.Portable.Controls.Basic.HyperlinkButton;
using SplitButton = Dravidor.GUI.Portable.Controls.Basic.SplitButton;

namespace GardaTec.Terminal;

public partial class SmartTerminalToolWindow : UserControl
{
    /// <summary>
    /// Prefix of the asset URI that every icon path extends with a size folder and file name.
    /// </summary>
    private const string IconRoot = "avares://DravidorPortableGUI/Icons/";

    /// <summary>
    /// These are assigned only inside InitializeComponent, so they stay null until it has run.
    /// </summary>
    internal TerminalPresenter txtTerminal;
    internal CommandLineEditor txtCommandLine;
    internal TextBox txtContentsFilter, txtSearch;
    internal ListBox lstDirectoryItems;

    /// <summary>
    /// Names are registered in the scope as their controls are created, and the scope is attached
    /// and completed only after the whole tree is built.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var resources = new ResourceDictionary();
        resources.MergedDictionaries.Add(CreateMergedResources());
        resources.Add("ProjectArtifactIconRules", CreateProjectArtifactIconRules());
        Resources = resources;

        var rootGrid = new Grid();
        Content = rootGrid;
        rootGrid.Bind(DataContextProperty, new Binding("Model") { RelativeSource = CreateWindowSource() });
        rootGrid.RowDefinitions = new RowDefinitions("Auto,*");
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        var contentsColumn = new ColumnDefinition();
        // A column definition has no DataContext of its own, so its binding reads the model directly.
        contentsColumn.Bind(ColumnDefinition.WidthProperty, new Binding("DirectoryContents.EffectiveColumnSize") { Source = Model, Mode = BindingMode.TwoWay });
        rootGrid.ColumnDefinitions.Add(contentsColumn);

        var toolBar = new ToolBar();
        rootGrid.Children.Add(toolBar);
        Grid.SetColumnSpan(toolBar, 2);

        var projectSelector = new ComboBox();
        toolBar.Children.Add(projectSelector);
        projectSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("Projects"));
        projectSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedProject"));
        projectSelector.Bind(Visual.IsVisibleProperty, new Binding("HasMultipleProjects"));

        var projectSeparator = new Separator();
        toolBar.Children.Add(projectSeparator);
        projectSeparator.Bind(Visual.IsVisibleProperty, new Binding("HasMultipleProjects"));

        var navigationPanel = new StackPanel { Orientation = Orientation.Horizontal };
        toolBar.Children.Add(navigationPanel);
        navigationPanel.Bind(InputElement.IsEnabledProperty, new Binding("EnableCommandEditor"));

        var backButton = CreateIconButton(IconRoot + "16x16/Arrows/left-blue.png", "Go to previous directory", GoToPreviousDir_Click);
        backButton.Bind(InputElement.IsEnabledProperty, new Binding("DirectoryHistory.CanGoBack"));
        navigationPanel.Children.Add(backButton);

        var forwardButton = CreateIconButton(IconRoot + "16x16/Arrows/right-blue.png", "Go to next directory", GoToNextDir_Click);
        forwardButton.Bind(InputElement.IsEnabledProperty, new Binding("DirectoryHistory.CanGoForward"));
        navigationPanel.Children.Add(forwardButton);

        navigationPanel.Children.Add(CreateIconButton(IconRoot + "16x16/Arrows/up-blue.png", "Go one level up", GoUp_Click));

        toolBar.Children.Add(new Separator());

        var environmentSelector = new AdvancedComboBox();
        toolBar.Children.Add(environmentSelector);
        environmentSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("EnvironmentSets"));
        environmentSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedEnvironmentSet"));
        environmentSelector.Bind(InputElement.IsEnabledProperty, new Binding("EnableCommandEditor"));
        var environmentFooter = new StackPanel();
        environmentFooter.Children.Add(CreateLinkButton(IconRoot + "16x16/Actions/configure.png", "Edit environment presets...", EditEnvironmentSets_Click));
        environmentFooter.Children.Add(CreateLinkButton(IconRoot + "16x16/Actions/add.png", "Add an executable's directory to PATH...", AddExeToPath_Click));
        environmentSelector.PopupFooter = environmentFooter;

        toolBar.Children.Add(new Separator());

        var directoryButton = CreateHistoryButton("DirectoryDropDown", "Recent directories");
        toolBar.Children.Add(directoryButton);
        directoryButton.DropDown = CreateHistoryDropDown(DirectoryFilter_Loaded, CreateDirectoryNodeTemplate(), "Reset recent directory history", ResetDirectoryHistory_Click);
        var directoryHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto") };
        directoryHeader.Children.Add(CreateIcon(IconRoot + "16x16/Actions/openfolder.png"));
        var directoryTitle = new TextBlock { Margin = new Thickness(5, 0, 5, 0) };
        directoryTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
        Grid.SetColumn(directoryTitle, 1);
        directoryHeader.Children.Add(directoryTitle);
        directoryButton.Content = directoryHeader;

        toolBar.Children.Add(new Separator());

        var commandButton = CreateHistoryButton("CommandDropDown", "Recent commands");
        toolBar.Children.Add(commandButton);
        commandButton.DropDown = CreateHistoryDropDown(CommandFilter_Loaded, CreateCommandNodeTemplate(), "Reset recent command history", ResetCommandHistory_Click);
        var commandHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto") };
        commandHeader.Children.Add(CreateIcon(IconRoot + "16x16/Developer/debug_terminal.png"));
        var commandTitle = new TextBlock { Text = "Commands", Margin = new Thickness(5, 0, 5, 0) };
        Grid.SetColumn(commandTitle, 1);
        commandHeader.Children.Add(commandTitle);
        commandButton.Content = commandHeader;

        toolBar.Children.Add(new Separator());

        var documentFolderButton = CreateIconButton(IconRoot + "16x16/Files/docfolder.png", "Go to the current document's folder", GoToDocumentFolder_Click);
        documentFolderButton.Bind(InputElement.IsEnabledProperty, new Binding("EnableCommandEditor"));
        toolBar.Children.Add(documentFolderButton);

        var documentPathButton = CreateIconButton(IconRoot + "16x16/Files/docterm.png", "Insert relative path to the current document", PasteDocumentPath_Click);
        documentPathButton.Bind(InputElement.IsEnabledProperty, new Binding("EnableCommandEditor"));
        toolBar.Children.Add(documentPathButton);

        toolBar.Children.Add(new Separator());

        var completionToggle = new ToggleButton { Content = CreateIcon(IconRoot + "16x16/Developer/autocomplete.png") };
        completionToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("EnableAggressiveCompletion"));
        ToolTip.SetTip(completionToggle, "Show command/file suggestions as you type them");
        toolBar.Children.Add(completionToggle);

        var clearButton = CreateIconButton(IconRoot + "16x16/Actions/delete_gray.png", "Clear Console", ClearConsole_Click);
        clearButton.Bind(InputElement.IsEnabledProperty, new Binding("EnableCommandEditor"));
        toolBar.Children.Add(clearButton);

        var previewToggle = new ToggleButton { Content = CreateIcon(IconRoot + "16x16/Elements/list-dark.png") };
        previewToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("DirectoryContents.ShowNormally"));
        previewToggle.Bind(InputElement.IsEnabledProperty, new Binding("EnableCommandEditor"));
        ToolTip.SetTip(previewToggle, "Preview Directory Contents");
        toolBar.Children.Add(previewToggle);

        var spacer = new Grid();
        toolBar.Children.Add(spacer);
        ToolBar.SetAutoStretchWeight(spacer, 1);

        var searchGrid = new Grid { Margin = new Thickness(0, 0, 2, 0) };
        toolBar.Children.Add(searchGrid);
        var searchBox = new TextBox
        {
            Width = 200,
            VerticalAlignment = VerticalAlignment.Center,
            Name = "txtSearch",
            Padding = new Thickness(20, 1, 0, 1),
        };
        searchBox.Bind(TextBox.TextProperty, new Binding("TerminalBackend.SearchString") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        nameScope.Register("txtSearch", searchBox);
        txtSearch = searchBox;
        searchBox.KeyDown += txtSearch_KeyDown;
        searchGrid.Children.Add(searchBox);
        var searchIcon = CreateIcon(IconRoot + "16x16/Actions/search.png");
        searchIcon.Margin = new Thickness(5, 0, 5, 0);
        searchIcon.IsHitTestVisible = false;
        searchIcon.HorizontalAlignment = HorizontalAlignment.Left;
        searchGrid.Children.Add(searchIcon);

        var terminalBorder = new FocusTrackingBorder();
        rootGrid.Children.Add(terminalBorder);
        Grid.SetRow(terminalBorder, 2);
        terminalBorder.Bind(Border.BackgroundProperty, CreateTerminalBinding("Background", nameScope));
        DragDrop.SetAllowDrop(terminalBorder, true);
        terminalBorder.AddHandler(DragDrop.DropEvent, FocusTrackingBorder_Drop);
        terminalBorder.AddHandler(DragDrop.DragEnterEvent, FocusTrackingBorder_DragEnter);

        var terminalGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        terminalBorder.Child = terminalGrid;

        var terminal = new TerminalPresenter { Name = "txtTerminal" };
        terminalGrid.Children.Add(terminal);
        terminal.Bind(TerminalPresenter.BackendProperty, new Binding("TerminalBackend"));
        Grid.SetRow(terminal, 0);
        terminal.Bind(KeyRoutingEditorPresenter.IsAutoFocusReceiverProperty, new Binding("TerminalBackend.IsRunningCommand"));
        nameScope.Register("txtTerminal", terminal);
        txtTerminal = terminal;
        terminal.RedirectFocus += txtTerminal_RedirectFocus;
        terminal.Bind(TerminalPresenter.AnalyzerProperty, new Binding("CommandAnalyzer"));
        var terminalMenu = new ContextMenu();
        terminalMenu.Items.Add(CreateMenuItem("Copy Selection", CopySelection_Click, CreateIcon(IconRoot + "16x16/Actions/copy.png")));
        terminalMenu.Items.Add(CreateMenuItem("Copy Current Line", CopyCurrentLine_Click, CreateIcon(IconRoot + "16x16/Actions/copy.png")));
        terminal.ContextMenu = terminalMenu;

        var commandLineGrid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        terminalGrid.Children.Add(commandLineGrid);
        Grid.SetRow(commandLineGrid, 1);
        commandLineGrid.Bind(Visual.IsVisibleProperty, new Binding("EnableCommandEditor"));
        commandLineGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");

        var directoryLabel = new CurrentDirectoryLabel();
        commandLineGrid.Children.Add(directoryLabel);
        directoryLabel.Bind(CurrentDirectoryLabel.DirectoryProperty, new Binding("CurrentDirectory"));
        directoryLabel.Bind(CurrentDirectoryLabel.ForegroundProperty, CreateTerminalBinding("Foreground", nameScope));
        directoryLabel.Bind(CurrentDirectoryLabel.SuffixProperty, new Binding("DirectorySuffix"));
        directoryLabel.ChunkClicked += CurrentDirectoryLabel_ChunkClicked;
        directoryLabel.Bind(CurrentDirectoryLabel.MaxWidthAnchorProperty, new Binding { RelativeSource = CreateWindowSource() });

        var commandLine = new CommandLineEditor();
        commandLineGrid.Children.Add(commandLine);
        commandLine.Bind(AdvancedEditorPresenter.DocumentProperty, new Binding("CommandLineDocument"));
        Grid.SetColumn(commandLine, 1);
        commandLine.Bind(KeyRoutingEditorPresenter.IsAutoFocusReceiverProperty, new Binding("TerminalBackend.IsRunningCommand")
        {
            Converter = FindStaticResource("TrueWhenFalse") as IValueConverter,
        });
        commandLine.Background = new ImmutableSolidColorBrush(Colors.Transparent);
        commandLine.Bind(AdvancedEditorPresenter.ForegroundProperty, CreateTerminalBinding("Foreground", nameScope));
        commandLine.RunCommand += CommandLineEditor_RunCommand;
        commandLine.Name = "txtCommandLine";
        nameScope.Register("txtCommandLine", commandLine);
        txtCommandLine = commandLine;

        var editCommandLineLink = new HyperlinkButton { Opacity = 0.6, Content = CreateIcon(IconRoot + "16x16/Actions/edit.png") };
        editCommandLineLink.Click += EditCommandLine_Click;
        Grid.SetColumn(editCommandLineLink, 2);
        ToolTip.SetTip(editCommandLineLink, "Edit command line in a separate window...");
        commandLineGrid.Children.Add(editCommandLineLink);

        var splitter = new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Columns,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 2,
        };
        Grid.SetColumn(splitter, 1);
        Grid.SetRow(splitter, 1);
        rootGrid.Children.Add(splitter);

        var contentsGrid = new Grid();
        rootGrid.Children.Add(contentsGrid);
        Grid.SetRow(contentsGrid, 1);
        Grid.SetColumn(contentsGrid, 1);
        contentsGrid.Bind(DataContextProperty, new Binding("DirectoryContents"));
        contentsGrid.Bind(Visual.IsVisibleProperty, new Binding("IsEffectivelyVisible"));
        contentsGrid.RowDefinitions = new RowDefinitions("*,Auto");

        var errorPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        contentsGrid.Children.Add(errorPanel);
        errorPanel.Bind(Visual.IsVisibleProperty, new Binding("ErrorText") { Converter = FindStaticResource("TrueWhenNotNull") as IValueConverter });
        errorPanel.Children.Add(CreateIcon(IconRoot + "64x64/error-square.png", 64));
        var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
        errorPanel.Children.Add(errorText);

        var directoryItems = new ListBox { Name = "lstDirectoryItems" };
        contentsGrid.Children.Add(directoryItems);
        directoryItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        nameScope.Register("lstDirectoryItems", directoryItems);
        lstDirectoryItems = directoryItems;
        directoryItems.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedItem"));
        directoryItems.SelectionChanged += ListBox_SelectionChanged;
        directoryItems.DoubleTapped += DirectoryContentsListBox_MouseDoubleClick;
        directoryItems.Bind(Visual.IsVisibleProperty, new Binding("ErrorText") { Converter = FindStaticResource("TrueWhenNull") as IValueConverter });
        var directoryItemsMenu = new ContextMenu();
        directoryItemsMenu.Items.Add(CreateMenuItem("Insert name into command line", InsertName_Click, null));
        var openInEditorItem = CreateMenuItem("Open in editor", OpenFileInEditor_Click, null);
        AutomationProperties.SetAutomationId(openInEditorItem, "OpenInEditor");
        directoryItemsMenu.Items.Add(openInEditorItem);
        directoryItems.ContextMenu = directoryItemsMenu;
        directoryItems.ItemsPanel = CreateDirectoryItemsPanel();
        directoryItems.ItemTemplate = CreateDirectoryItemTemplate();

        var contentsFilter = new TextBox { Padding = new Thickness(20, 0, 0, 0), Name = "txtContentsFilter" };
        contentsGrid.Children.Add(contentsFilter);
        contentsFilter.Bind(TextBox.TextProperty, new Binding("Filter") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        if (FindStaticResource("BasicMargin") is Thickness basicMargin)
            contentsFilter.Margin = basicMargin;
        Grid.SetRow(contentsFilter, 1);
        nameScope.Register("txtContentsFilter", contentsFilter);
        txtContentsFilter = contentsFilter;
        contentsFilter.Bind(Visual.IsVisibleProperty, new Binding("ShowFilter"));

        var contentsFilterIcon = CreateFilterIcon();
        Grid.SetRow(contentsFilterIcon, 1);
        contentsFilterIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowFilter"));
        contentsGrid.Children.Add(contentsFilterIcon);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Finds the nearest enclosing SmartTerminalToolWindow. This lets a binding reach the window's
    /// Model even where a control's DataContext has been replaced.
    /// </summary>
    private static RelativeSource CreateWindowSource()
    {
        return new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(SmartTerminalToolWindow) };
    }

    /// <summary>
    /// The element name is resolved through the given scope, so the terminal must be registered
    /// there as "txtTerminal". Holding the scope weakly keeps the binding from keeping it alive.
    /// </summary>
    private static Binding CreateTerminalBinding(string path, INameScope nameScope)
    {
        return new Binding(path)
        {
            ElementName = "txtTerminal",
            NameScope = new WeakReference<INameScope>(nameScope),
        };
    }

    /// <summary>
    /// Checks this control's resources first and then the application's, and returns null when
    /// neither has the key. Callers therefore use as-casts or pattern checks.
    /// </summary>
    private object FindStaticResource(object key)
    {
        if (this.TryFindResource(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.TryFindResource(key, out value))
            return value;
        return null;
    }

    private static IImage LoadBitmap(string path)
    {
        return new Bitmap(AssetLoader.Open(new Uri(path)));
    }

    /// <summary>
    /// The default size of 16 matches the 16x16 icon folders; the error panel passes 64 for its
    /// larger icon.
    /// </summary>
    private static Image CreateIcon(string path, double size = 16)
    {
        return new Image { Width = size, Height = size, Source = LoadBitmap(path) };
    }

    private static Image CreateFilterIcon()
    {
        var icon = CreateIcon(IconRoot + "16x16/Elements/filter-flat.png");
        // Clicks pass through the icon to the text box underneath, whose left padding of 20 leaves
        // room for the icon.
        icon.IsHitTestVisible = false;
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        icon.Margin = new Thickness(6, 0, 6, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        return icon;
    }

    private static Button CreateIconButton(string iconPath, string toolTip, EventHandler<RoutedEventArgs> click)
    {
        var button = new Button { Content = CreateIcon(iconPath) };
        button.Click += click;
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    private static HyperlinkButton CreateLinkButton(string iconPath, string text, EventHandler<RoutedEventArgs> click)
    {
        var link = new HyperlinkButton
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new IconLabel { Image = LoadBitmap(iconPath), Text = text },
        };
        link.Click += click;
        return link;
    }

    private static MenuItem CreateMenuItem(string header, EventHandler<RoutedEventArgs> click, Control icon)
    {
        var item = new MenuItem { Header = header };
        item.Click += click;
        if (icon != null)
            item.Icon = icon;
        return item;
    }

    /// <summary>
    /// Clicking the main part of the button opens the popup.
    /// </summary>
    private static SplitButton CreateHistoryButton(string dataContextPath, string toolTip)
    {
        var button = new SplitButton
        {
            PrimaryClickAction = SplitButtonAction.ShowPopup,
            Margin = new Thickness(2, 0, 2, 0),
        };
        button.Bind(DataContextProperty, new Binding(dataContextPath));
        button.Bind(SplitButton.IsDropDownOpenProperty, new Binding("IsBrowsing"));
        button.TrimPopupPadding = true;
        // The DataContext is now the history object, so the enabled state has to reach the
        // window's Model through the relative source.
        button.Bind(InputElement.IsEnabledProperty, new Binding("Model.EnableCommandEditor") { RelativeSource = CreateWindowSource() });
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    private static Grid CreateHistoryDropDown(EventHandler<RoutedEventArgs> filterLoaded, IDataTemplate itemTemplate, string resetText, EventHandler<RoutedEventArgs> resetClick)
    {
        // Three rows, top to bottom: the filter box, the list and the reset link.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        var filterBox = new TextBox { Margin = new Thickness(0), Padding = new Thickness(20, 0, 0, 0) };
        filterBox.Bind(TextBox.TextProperty, new Binding("Filter") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        AdvancedFocusManager.SetAutoFocusMode(filterBox, AutoFocusMode.FocusOnLoad);
        filterBox.Loaded += filterLoaded;
        grid.Children.Add(filterBox);

        // Placed in row 0 over the filter box's left padding.
        grid.Children.Add(CreateFilterIcon());

        var list = new ListBox { MaxHeight = 400, Margin = new Thickness(0), ItemTemplate = itemTemplate };
        Grid.SetRow(list, 1);
        // The filter box and the list bind to the same history object, so typing in the filter
        // changes the list through that object.
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredNodes"));
        list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedNode"));
        grid.Children.Add(list);

        var resetLink = CreateLinkButton(IconRoot + "16x16/Actions/delete.png", resetText, resetClick);
        Grid.SetRow(resetLink, 2);
        grid.Children.Add(resetLink);

        return grid;
    }
}
