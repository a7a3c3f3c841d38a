using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes;

/// <summary>
/// Content control that acts like a combo box drop-down but has no item list.
/// </summary>
public class ComboBoxLikeDropDown : ContentControl, IDropDown
{
    public static readonly StyledProperty<double> MinPopupWidthProperty =
        AvaloniaProperty.Register<ComboBoxLikeDropDown, double>("MinPopupWidth", double.NaN);

	public static readonly StyledProperty<bool> IsDropDownOpenProperty =
			AvaloniaProperty.Register<ComboBoxLikeDropDown, bool>(nameof(IsDropDownOpen), false,
			defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

	public static readonly StyledProperty<object> SelectionBoxContentProperty =
		AvaloniaProperty.Register<ComboBoxLikeDropDown, object>("SelectionBoxContent");

	public static readonly StyledProperty<bool> SelectionBoxContentIsClickableProperty =
		AvaloniaProperty.Register<ComboBoxLikeDropDown, bool>("SelectionBoxContentIsClickable");
	
    public event EventHandler DropDownOpened;
    public event EventHandler DropDownClosed;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == IsDropDownOpenProperty)
		{
			if (change.NewValue is bool bVal)
            {
                // Raised after the base handles the change, once per real value change.
                if (bVal) DropDownOpened?.Invoke(this, EventArgs.Empty);
                else
                    DropDownClosed?.Invoke(this, EventArgs.Empty);
            }
		}
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		// Only a press on the control itself while it holds capture closes the drop-down.
		if (e.Pointer.Captured == this && e.Source == this)
			IsDropDownOpen = false;
	}
	public double MinPopupWidth
	{
		get { return GetValue(MinPopupWidthProperty); }
		set { SetValue(MinPopupWidthProperty, value); }
	}

	protected override void OnSizeChanged(SizeChangedEventArgs e)
	{
		base.OnSizeChanged(e);
		// The popup is kept at least as wide as the control.
		MinPopupWidth = e.NewSize.Width;
	}

	public bool IsEditable => false;

	public bool IsDropDownOpen
    {
        get { return GetValue(IsDropDownOpenProperty); }
        set { SetValue(IsDropDownOpenProperty, value); }
    }

    public object SelectionBoxContent
    {
        get { return GetValue(SelectionBoxContentProperty); }
        set { SetValue(SelectionBoxContentProperty, value); }
    }

	public bool SelectionBoxContentIsClickable
	{
		get { return GetValue(SelectionBoxContentIsClickableProperty); }
		set { SetValue(SelectionBoxContentIsClickableProperty, value); }
	}
}
