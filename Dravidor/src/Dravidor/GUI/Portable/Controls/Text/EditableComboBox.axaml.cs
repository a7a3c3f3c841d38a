/*
 * Editable combo box control: its styled properties carry the text, items, selection, item
 * template, text margin and drop-down state, and its private handlers re-raise whatever child
 * events they receive as this control's own events, with this control as sender. Picking a
 * non-null item copies that item's string form into Text, so selection and free typing share one
 * text value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System.Collections;

namespace Dravidor.GUI.Portable.Controls.Text;

public partial class EditableComboBox : UserControl
{
	public EditableComboBox()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Binds two-way by default, so typed edits flow back to a bound source without setting Mode in
	/// the binding.
	/// </summary>
	public static readonly StyledProperty<string> TextProperty =
		 AvaloniaProperty.Register<EditableComboBox, string>(nameof(Text), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
	public static readonly StyledProperty<IEnumerable> ItemsSourceProperty =
		AvaloniaProperty.Register<EditableComboBox, IEnumerable>(nameof(ItemsSource));

	public static readonly StyledProperty<object> SelectedItemProperty =
		AvaloniaProperty.Register<EditableComboBox, object>(nameof(SelectedItem), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

	public static readonly StyledProperty<IDataTemplate> ItemTemplateProperty =
		AvaloniaProperty.Register<EditableComboBox, IDataTemplate>(nameof(ItemTemplate));

	/// <summary>
	/// Defaults to a 16-unit right margin with no margin on the other sides.
	/// </summary>
	public static readonly StyledProperty<Thickness> TextBoxMarginProperty =
		AvaloniaProperty.Register<EditableComboBox, Thickness>(nameof(TextBoxMargin), new Thickness(0, 0, 16, 0));

	/// <summary>
	/// Two-way by default, so code that opens or closes the list can observe and drive this value
	/// through a binding.
	/// </summary>
	public static readonly StyledProperty<bool> IsDropDownOpenProperty =
		AvaloniaProperty.Register<EditableComboBox, bool>(nameof(IsDropDownOpen), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

	public string Text
	{
		get { return GetValue(TextProperty); }
		set { SetValue(TextProperty, value); }
	}

	public IEnumerable ItemsSource
	{
		get { return GetValue(ItemsSourceProperty); }
		set { SetValue(ItemsSourceProperty, value); }
	}

	public object SelectedItem
	{
		get { return GetValue(SelectedItemProperty); }
		set { SetValue(SelectedItemProperty, value); }
	}

	public IDataTemplate ItemTemplate
	{
		get { return GetValue(ItemTemplateProperty); }
		set { SetValue(ItemTemplateProperty, value); }
	}

	public Thickness TextBoxMargin
	{
		get { return GetValue(TextBoxMarginProperty); }
		set { SetValue(TextBoxMarginProperty, value); }
	}

	public bool IsDropDownOpen
	{
		get { return GetValue(IsDropDownOpenProperty); }
		set { SetValue(IsDropDownOpenProperty, value); }
	}

	public event EventHandler<TextChangedEventArgs> TextChanged;
	public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
	public event EventHandler DropDownOpened;
	public event EventHandler DropDownClosed;

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);

		// Null selections are skipped, so clearing the selection keeps the current text. For
		// example, selecting an item whose ToString gives "Red" sets Text to "Red", and then
		// setting SelectedItem to null leaves "Red". Setting Text here raises a change for
		// TextProperty, not SelectedItemProperty, so it does not re-enter this branch.
		if (change.Property == SelectedItemProperty && change.NewValue != null)
		{
			Text = change.NewValue?.ToString();
		}
	}

	/// <summary>
	/// The original event args are passed on unchanged. Only the sender is replaced, so subscribers
	/// see this control rather than the inner child.
	/// </summary>
	private void TextBox_TextChanged(object sender, TextChangedEventArgs args)
	{
		TextChanged?.Invoke(this, args);
	}

	private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
	{
		SelectionChanged?.Invoke(this, args);
	}

	private void ComboBox_DropDownOpened(object sender, EventArgs args)
	{
		DropDownOpened?.Invoke(this, args);
	}

	private void ComboBox_DropDownClosed(object sender, EventArgs args)
	{
		DropDownClosed?.Invoke(this, args);
	}
}
