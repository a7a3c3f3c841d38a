/*
 * Builds a WPF main menu and context menus from menu elements, using the sorted merge in the base
 * class. Each element becomes either a separator or an item that runs the element on click and
 * reports exceptions to the shell. Items follow the element's enabled state only while loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.Core.Tools;

public partial class MenuBuilder : MenuBuilderBase
{
    Menu _Strip;
    private readonly ErrorReporter2 _Shell;

    protected override object CreateItem(IMenuElement item, bool v)
    {
        // A null caption marks a separator; its DataContext holds the element so later syncs can
        // match it.
        if (item.Caption == null)
            return new Separator { DataContext = item, Style = new Style() };
        var t = new ActionMenuItem(item, _Shell)
        {
            Header = item.Caption,
            InputGestureText = item.Shortcut.ToString(),
            Icon = CreateIconElement(item.IconName),
            IsEnabled = item.IsEnabled
        };
        return t;
    }

    protected override void SyncItems()
    {
        // Nothing is synced until the Menu property is set, and setting it runs a sync.
        if (_Strip != null)
            SyncChildren(source.VisibleItems, _Strip.Items, false);
    }

    public void PopulateContextMenu(ContextMenu menu, IMenuElement[] items)
    {
        // Null or empty input adds one disabled placeholder. A later non-empty call removes it,
        // because its null DataContext matches no element and it ends up as a trailing item.
        if (items.IsNullOrEmpty())
            menu.Items.Add(new MenuItem { Header = "No context actions available", IsEnabled = false });
        else
            SyncChildren(items, menu.Items, false);
    }

    private partial class ActionMenuItem : MenuItem
    {
        private IMenuElement _Wrapped;
        private readonly ErrorReporter2 _Shell;

        public ActionMenuItem(IMenuElement wrapped, ErrorReporter2 shell)
        {
            _Wrapped = wrapped;
            _Shell = shell;
            DataContext = wrapped;
            Click += OnClick;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        void OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                _Wrapped.Execute();
            }
            catch (System.Exception ex)
            {
                _Shell.ReportException(ex);
            }
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _Wrapped.StateChanged -= UpdateState;
        }

        /// <summary>
        /// Subscribed only while loaded, so an unloaded item ignores state changes; on loading it
        /// subscribes again and refreshes IsEnabled at once.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            _Wrapped.StateChanged += UpdateState;
            UpdateState();
        }

        void UpdateState()
        {
            IsEnabled = _Wrapped.IsEnabled;
        }

        public override string ToString() => Header?.ToString() ?? base.ToString();
    }

    public MenuBuilder(ToolbarMenu Wrapped, IconStore sharedIconLoader, ErrorReporter2 Shell) : base(Wrapped, sharedIconLoader)
    {
        _Shell = Shell;
    }

    public Menu Menu
    {
        get => _Strip;
        set
        {
            _Strip = value;
            SyncItems();
        }
    }
}
