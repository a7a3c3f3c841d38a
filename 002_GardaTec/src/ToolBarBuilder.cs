using System;
using System.Collections.Generic;
using Dravidor.Core.Tools;
using ToolBar = Dravidor.GUI.Portable.Controls.Basic.ToolBar;

/// <summary>
/// Keeps named toolbar controls in step with the command model's toolbar groups, matched by group
/// text.
/// </summary>
public class ToolBarBuilder : MenuBuilderBase
{
    private readonly ChartTheme _Logger;
    private Dictionary<string, ToolBar> _ToolBars = new Dictionary<string, ToolBar>();

    public ToolBarBuilder(ToolbarMenu menu, IconStore icons, ChartTheme logger) : base(menu, icons)
    {
        _Logger = logger;
    }

    protected override object GetItemNode(object item)
    {
        if (item is ICommandResult result)
            return result.AssociatedNode;
        return (item as Avalonia.Controls.Control)?.DataContext;
    }

    /// <summary>
    /// Any exception is logged, not thrown, so one broken group cannot break the Changed handler.
    /// </summary>
    protected override void SyncItems()
    {
        if (_ToolBars.Count == 0)
            return;
        try
        {
            foreach (IMenuElement group in source.Toolbar)
            {
                if (_ToolBars.TryGetValue(group.Caption, out var toolBar))
                    SyncChildren(group.Children.EnsureNotNull(), toolBar.Children, false);
            }
        }
        catch (Exception ex)
        {
            _Logger.LogError(ex, "failed to synchronize toolbars", default(ErrorCategory));
        }
    }

    protected override object CreateItem(IMenuElement item, bool nested)
    {
        // An item with null text becomes a separator; its DataContext lets SyncChildren match it
        // again.
        if (item.Caption == null)
            return new Avalonia.Controls.Separator { DataContext = item };
        if (item is ICommandItem commandItem && commandItem.HasCustomControl())
            return commandItem.CreateCustomControl();
        return new ToolBarItemButton(this, item).button;
    }

    protected override System.Collections.IList GetChildItems(object q) => (q as Avalonia.Controls.Panel)?.Children;

    /// <summary>The Avalonia image of an icon, or null.</summary>
    Avalonia.Media.IImage GetToolbarIcon(string name) => string.IsNullOrEmpty(name) ? null : _Icons?.GetOrLoadBitmap(name)?.Image;

    /// <summary>
    /// A null toolbar unregisters the name, and each call resyncs every toolbar.
    /// </summary>
    public void RegisterToolBar(string name, ToolBar toolBar)
    {
        if (name == null)
            return;
        if (toolBar == null)
            _ToolBars.Remove(name);
        else
            _ToolBars[name] = toolBar;
        SyncItems();
    }

    private class ToolBarItemButton
    {
        private IMenuElement _Item;
        public readonly Avalonia.Controls.Button button = new Avalonia.Controls.Button();

        public ToolBarItemButton(ToolBarBuilder owner, IMenuElement item)
        {
            _Item = item;
            button.DataContext = item;
            button.AttachedToVisualTree += OnLoaded;
            button.DetachedFromVisualTree += OnUnloaded;
            button.Click += OnClick;
            Avalonia.Controls.ToolTip.SetTip(button, item.Caption);
            // An icon name of the form "icon|text" shows the icon beside a label; if the icon is
            // missing, only the text is shown.
            KeyValuePair<string, string> iconAndText = Pluralizer.SplitAtFirst(item.IconName, '|', null, null);
            if (iconAndText.Key != null)
            {
                var icon = owner.GetToolbarIcon(iconAndText.Key);
                if (icon == null)
                {
                    button.Content = iconAndText.Value;
                    return;
                }
                button.Content = new Dravidor.GUI.Portable.Controls.Basic.IconLabel { Image = icon, Text = iconAndText.Value };
                return;
            }
            var image = owner.GetToolbarIcon(item.IconName);
            button.Content = image != null ? new Avalonia.Controls.Image { Source = image, Width = 16, Height = 16 } : (object)item.Caption;
        }

        /// <summary>
        /// Errors from the command are swallowed so a toolbar click never ends up in the
        /// dispatcher.
        /// </summary>
        void OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                _Item.Execute();
            }
            catch (Exception)
            {
            }
        }

        void OnUnloaded(object sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            _Item.StateChanged -= UpdateState;
        }

        /// <summary>
        /// Subscribes only while shown, so removed buttons do not keep the item's state event
        /// alive.
        /// </summary>
        void OnLoaded(object sender, Avalonia.VisualTreeAttachmentEventArgs e)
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
