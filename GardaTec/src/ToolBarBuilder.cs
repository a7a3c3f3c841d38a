/*
 * Fills registered WPF toolbars from the source menu's toolbar groups. Each group is matched to a
 * toolbar by its caption, and the group's children are synced into it. Elements become separators,
 * custom controls (Avalonia controls are wrapped in a host) or buttons that follow the element's
 * enabled state while loaded. Registering or removing a toolbar resyncs all groups.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Dravidor.Core.Tools;
using ToolBar = System.Windows.Controls.ToolBar;

public class ToolBarBuilder : MenuBuilderBase
{
    private readonly ChartTheme _Logger;
    private Dictionary<string, ToolBar> _ToolBars = new Dictionary<string, ToolBar>();

    public ToolBarBuilder(ToolbarMenu menu, IconStore icons, ChartTheme logger) : base(menu, icons)
    {
        _Logger = logger;
    }

    /// <summary>
    /// Unwraps hosted Avalonia controls and command results to the element behind them, so
    /// SyncChildren reuses existing controls instead of recreating them.
    /// </summary>
    protected override object GetItemNode(object item)
    {
        if (item is Dravidor.DockingFramework.Internal.AvaloniaControlHost host)
            item = host.Control;
        if (item is ICommandResult result)
            return result.AssociatedNode;
        return base.GetItemNode(item);
    }

    protected override void SyncItems()
    {
        // With no toolbars registered there is nothing to fill.
        if (_ToolBars.Count == 0)
            return;
        try
        {
            foreach (IMenuElement group in source.Toolbar)
            {
                // Groups whose caption has no registered toolbar are skipped.
                if (_ToolBars.TryGetValue(group.Caption, out var toolBar))
                    SyncChildren(group.Children.EnsureNotNull(), toolBar.Items, false);
            }
        }
        catch (Exception ex)
        {
            // An exception ends the loop, so the groups after the failing one are not synced in
            // this pass.
            _Logger.LogError(ex, "failed to synchronize toolbars", default(ErrorCategory));
        }
    }

    protected override object CreateItem(IMenuElement item, bool nested)
    {
        if (item.Caption == null)
            return new System.Windows.Controls.Separator { DataContext = item };
        if (item is ICommandItem commandItem && commandItem.HasCustomControl())
        {
            // The selectors are Avalonia controls, which the WPF toolbar shows through the host.
            var control = commandItem.CreateCustomControl();
            return control is Avalonia.Controls.Control avaloniaControl ? new Dravidor.DockingFramework.Internal.AvaloniaControlHost { Control = avaloniaControl } : control;
        }
        return new ToolBarItemButton(this, item).button;
    }

    public void RegisterToolBar(string name, ToolBar toolBar)
    {
        if (name == null)
            return;
        // A null toolbar unregisters the name; either way all groups are synced again.
        if (toolBar == null)
            _ToolBars.Remove(name);
        else
            _ToolBars[name] = toolBar;
        SyncItems();
    }

    private class ToolBarItemButton
    {
        private IMenuElement _Item;
        public readonly System.Windows.Controls.Button button = new System.Windows.Controls.Button();

        public ToolBarItemButton(ToolBarBuilder owner, IMenuElement item)
        {
            _Item = item;
            button.DataContext = item;
            button.Loaded += OnLoaded;
            button.Unloaded += OnUnloaded;
            button.Click += OnClick;
            button.ToolTip = item.Caption;
            // IconName is split at its first '|' into an icon name and text: "save|Save" gives the
            // icon "save" and the text "Save".
            KeyValuePair<string, string> iconAndText = Pluralizer.SplitAtFirst(item.IconName, '|', null, null);
            if (iconAndText.Key != null)
            {
                System.Windows.Media.ImageSource icon = owner.GetIcon(iconAndText.Key);
                // When the icon cannot be loaded, only the text is shown.
                if (icon == null)
                {
                    button.Content = iconAndText.Value;
                    return;
                }
                button.Content = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { new System.Windows.Controls.Image { Source = icon, Width = 16, Height = 16 }, new System.Windows.Controls.TextBlock { Text = iconAndText.Value } } };
                return;
            }
            // When the split gives no key, the whole IconName is tried as an icon, with the
            // caption as fallback.
            button.Content = owner.CreateIconElement(item.IconName) ?? item.Caption;
        }

        void OnClick(object sender, RoutedEventArgs e)
        {
            // Exceptions from Execute are dropped here, while menu items report theirs to the
            // shell.
            try
            {
                _Item.Execute();
            }
            catch (Exception)
            {
            }
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _Item.StateChanged -= UpdateState;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            _Item.StateChanged += UpdateState;
            UpdateState();
        }

        void UpdateState()
        {
            button.IsEnabled = _Item.IsEnabled;
        }
    }
}
