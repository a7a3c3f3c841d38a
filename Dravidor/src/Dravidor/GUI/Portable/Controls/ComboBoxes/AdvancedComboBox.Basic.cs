using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Metadata;
using Dravidor.GUI.Portable.Controls.RuleBased;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes;

/// <summary>
/// A combo box that filters its items and can show buttons inside each item.
/// </summary>
public class AdvancedComboBox : ComboBox
{
    protected override System.Type StyleKeyOverride => typeof(Avalonia.Controls.ComboBox);

    private class ComboBoxItemTemplate : Avalonia.Controls.Templates.IDataTemplate
    {
        public Control Build(object item)
        {
            // Wraps every item in a presenter whose DataContext is the item, so item buttons can
            // report it back.
            return new ComboBoxItemPresenter { Content = item, DataContext = item };
        }

        public bool Match(object data)
        {
            return true;
        }
    }

    public AdvancedComboBox()
	{
		DropDownOpened += AdvancedComboBox_DropDownOpened;
        ItemTemplate = new ComboBoxItemTemplate();
    }

	[Content]
	public ConditionalDataTemplateCollection DataTemplates { get; set; } = new ConditionalDataTemplateCollection();

    public static readonly StyledProperty<Thickness> ItemMarginProperty =
        AvaloniaProperty.Register<AdvancedComboBox, Thickness>("ItemMargin");

    public Thickness ItemMargin
    {
        get { return GetValue(ItemMarginProperty); }
        set { SetValue(ItemMarginProperty, value); }
    }

    public static readonly StyledProperty<string> TextFilterProperty =
       AvaloniaProperty.Register<AdvancedComboBox, string>("TextFilter");

    public string TextFilter
    {
        get { return GetValue(TextFilterProperty); }
        set { SetValue(TextFilterProperty, value); }
    }

    void AdvancedComboBox_DropDownOpened(object sender, EventArgs e)
    {
        // Opening the drop-down lets the filter reset itself.
        Filter?.Reset();
    }
    /// <summary>
    /// The full list; ItemsSource gets the filtered copy, so bind items here, not to ItemsSource.
    /// </summary>
    public static readonly StyledProperty<IEnumerable> UnfilteredItemsSourceProperty =
        AvaloniaProperty.Register<AdvancedComboBox, IEnumerable>("UnfilteredItemsSource");

	public IEnumerable UnfilteredItemsSource
    {
        get { return GetValue(UnfilteredItemsSourceProperty); }
        set { SetValue(UnfilteredItemsSourceProperty, value); }
    }

    public Control PopupHeader { get; set; }
	public Control PopupFooter { get; set; }
	public Control PopupOverlay { get; set; }
	public bool LimitPopupWidth { get; set; } = false;

	public static readonly StyledProperty<IItemFilter> FilterProperty =
        AvaloniaProperty.Register<AdvancedComboBox, IItemFilter>("Filter");

    public IItemFilter Filter
    {
        get { return GetValue(FilterProperty); }
        set { SetValue(FilterProperty, value); }
    }

    public DataTemplate SelectionBoxTemplate { get; set; }
    public DataTemplate ItemSuffixTemplate { get; set; }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // Changing the selection can pull focus away from a filter box inside the open popup, so
        // note it first and give it back after.
        TextBox tb = null;
        IFocusManager fm = null;
        if (change.Property == SelectedItemProperty)
            if (IsDropDownOpen)
            {
                fm = TopLevel.GetTopLevel(this)?.FocusManager;
                tb = fm?.GetFocusedElement() as TextBox;
            }
        base.OnPropertyChanged(change);
        if (tb != null)
            if (fm?.GetFocusedElement() != tb)
                tb.Focus();

        if (change.Property == UnfilteredItemsSourceProperty)
        {
            ApplyFilter();
        }
        else if (change.Property == FilterProperty)
        {
            var oldFilter = change.OldValue as IItemFilter;
            if (oldFilter != null)
                oldFilter.RefilteringRequested -= Filter_RefilteringRequested;

            var newValue = change.NewValue as IItemFilter;
            if (newValue != null)
                newValue.RefilteringRequested += Filter_RefilteringRequested;

            ApplyFilter();
        }
        else if (change.Property == TextFilterProperty)
        {
            // TextFilter builds or updates its own text filter, which replaces any filter set
            // before.
            if (Filter is TextFilterImpl tf)
                tf.Text = change.NewValue as string;
            else
                Filter = new TextFilterImpl { Text = change.NewValue as string };
        }
    }

    private void Filter_RefilteringRequested(object sender, EventArgs e)
    {
        ApplyFilter();
    }

    private bool _FilterApplied;

    /// <summary>
    /// No unfiltered source leaves ItemsSource unchanged.
    /// </summary>
    private void ApplyFilter()
    {
        var items = UnfilteredItemsSource;
        if (items == null)
            return;

        _FilterApplied = true;

        var selection = SelectedItem;

        var filter = Filter;

        // The selected item is kept even when it doesn't match, so filtering never clears the
        // selection.
        if (filter?.MatchesAll == false)
            ItemsSource = items.OfType<object>().Where(x => filter.MatchesItem(x) || x == selection).ToArray();
        else
            ItemsSource = items;
    }

    public class ItemButtonClickedEventArgs : EventArgs
    {
        public readonly object Item;
        public ItemButtonClickedEventArgs(object item) { Item = item; }
    }

    public event EventHandler<ItemButtonClickedEventArgs> ItemButtonClicked;
    public void OnItemButtonClicked(ComboBoxItem item, ComboBoxItemButton button)
    {
        ItemButtonClicked?.Invoke(this, new ItemButtonClickedEventArgs(item.DataContext));
    }

	class TextFilterImpl : IItemFilter
	{
        public event EventHandler RefilteringRequested;

        /// <summary>
        /// Empty or null text matches everything, so the full source is used without copying.
        /// </summary>
        public bool MatchesAll => string.IsNullOrEmpty(Text);

        private string _Text;
        public string Text
        {
            get => _Text;
            set
            {
                // Setting the same text again doesn't refilter.
                if (_Text == value)
                    return;
                _Text = value;
                RefilteringRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        public bool MatchesItem(object item)
        {
            if (MatchesAll)
                return true;
            if (item?.ToString() is { } it)
                return it.IndexOf(Text, StringComparison.OrdinalIgnoreCase) >= 0;
            return false;
        }

        public void Reset()
        {
        }
    }
}
