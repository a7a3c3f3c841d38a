/*
 * A button split into a primary part and a drop-down part, telling them apart by where the left
 * button is released relative to a splitter shape. Each part runs a configurable action: toggle
 * IsChecked, open the drop-down, or nothing. Only the primary part raises Click. The DropDown
 * value is shown either as a ContextMenu or inside a Popup added as a child of this control.
 * IsDropDownOpen is kept in step with the open drop-down, and the _ProcessingDropDownEvent counter
 * stops changes made by this code from reopening or reclosing it.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using Shape = Avalonia.Controls.Shapes.Shape;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public partial class SplitButton : ContentControl
    {
        public SplitButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Two-way by default so a binding sees the flip made by the ToggleChecked action.
        /// </summary>
        public static readonly StyledProperty<bool> IsCheckedProperty =
            AvaloniaProperty.Register<SplitButton, bool>(nameof(IsChecked), false, defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Set on a left press and cleared on a left release; a release counts as a click only if
        /// this was set first.
        /// </summary>
        public static readonly StyledProperty<bool> IsPressedProperty =
            AvaloniaProperty.Register<SplitButton, bool>(nameof(IsPressed));

        public static readonly StyledProperty<object?> DropDownProperty =
            AvaloniaProperty.Register<SplitButton, object?>(nameof(DropDown));

        /// <summary>
        /// Setting this from outside opens or closes the drop-down through OnPropertyChanged; it is
        /// two-way so bindings learn when the drop-down closes by itself.
        /// </summary>
        public static readonly StyledProperty<bool> IsDropDownOpenProperty =
            AvaloniaProperty.Register<SplitButton, bool>(nameof(IsDropDownOpen), false, defaultBindingMode: BindingMode.TwoWay);


        /// <summary>
        /// Raised only for clicks on the primary part, before that part's action runs.
        /// </summary>
        public event EventHandler<SplitButtonActionEventArgs>? Click;

        public bool IsChecked
        {
            get => GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public bool IsPressed
        {
            get => GetValue(IsPressedProperty);
            set => SetValue(IsPressedProperty, value);
        }

        public object? DropDown
        {
            get => GetValue(DropDownProperty);
            set => SetValue(DropDownProperty, value);
        }

        public bool IsDropDownOpen
        {
            get => GetValue(IsDropDownOpenProperty);
            set => SetValue(IsDropDownOpenProperty, value);
        }
        public IDataTemplate? SingleOptionTemplate
        {
            get => GetValue(SingleOptionTemplateProperty);
            set => SetValue(SingleOptionTemplateProperty, value);
        }



        public bool AlwaysShowBorder
        {
            get => GetValue(AlwaysShowBorderProperty);
            set => SetValue(AlwaysShowBorderProperty, value);
        }

        public double ButtonPartOpacity
        {
            get => GetValue(ButtonPartOpacityProperty);
            set => SetValue(ButtonPartOpacityProperty, value);
        }

        /// <summary>
        /// With the defaults, the primary part only raises Click and the drop-down part opens the
        /// drop-down.
        /// </summary>
        public SplitButtonAction PrimaryClickAction { get; set; } = SplitButtonAction.None;
        public SplitButtonAction DropDownClickAction { get; set; } = SplitButtonAction.ShowPopup;

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);

            if (e.GetCurrentPoint(this).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
                IsPressed = true;
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);

            if (e.GetCurrentPoint(this).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonReleased && IsPressed)
            {
                IsPressed = false;

                // X is measured from the splitter's left edge, so a release 5 px to its right
                // gives X = 5 and picks the drop-down action. Until the splitter is known, every
                // click counts as primary.
                HandleClick(_Splitter != null && e.GetPosition(_Splitter).X > 0);
            }
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs args)
        {
            base.OnPropertyChanged(args);
            // A non-zero counter means ShowDropDown or OnDropDownClosed is setting the property
            // itself, so reacting here would recurse.
            if (args.Property == IsDropDownOpenProperty && _ProcessingDropDownEvent == 0)
            {
                if (args.NewValue is bool isOpen)
                {
                    if (isOpen)
                        ShowDropDown();
                    else
                        CloseDropDown();
                }
            }
        }

        void HandleClick(bool optionalButtonClicked)
        {
            var option = optionalButtonClicked ? DropDownClickAction : PrimaryClickAction;
            // The event's IsPrimary flag is true exactly when the primary part was hit.
            var evt = new SplitButtonActionEventArgs(!optionalButtonClicked, option);

            if (evt.IsPrimary)
                Click?.Invoke(this, evt);

            // Any other action, including None, does nothing beyond the Click event above.
            if (evt.Action == SplitButtonAction.ToggleChecked)
                IsChecked = !IsChecked;
            else if (evt.Action == SplitButtonAction.ShowPopup)
                ShowDropDown();
        }

        void CloseDropDown()
        {
            // Acts only when the last drop-down is a Popup that is still open; its Closed handler
            // then does the cleanup.
            if (_LastKnownPopup is Popup popup && popup.IsOpen)
                popup.IsOpen = false;
        }

        /// <summary>
        /// When true, the padding of the wrapper Border is zeroed; this affects only content that
        /// is not an option list.
        /// </summary>
        public bool TrimPopupPadding { get; set; }

        void ShowDropDown()
        {
            // Any drop-down still open from an earlier call is closed first.
            CloseDropDown();
            try
            {
                // Raised for the whole method so that setting IsDropDownOpen to true below does
                // not call ShowDropDown again.
                _ProcessingDropDownEvent++;
                object? dropdownValue = DropDown;
                bool trimOptionalPadding = false;
                
                if (dropdownValue is SplitButtonOptionList optionList)
                {
                    // The list box turns the option list into a control and calls back into this
                    // button through HandleOptionClick.
                    dropdownValue = new SplitButtonOptionListBox(this, optionList);
                }
                else
                    trimOptionalPadding = true;

                if (dropdownValue is ContextMenu cm)
                {
                    cm.PlacementTarget = this;
                    cm.Placement = PlacementMode.Bottom;
                    // The reference is cleared only if it still points at this menu, so a newer
                    // drop-down is not forgotten.
                    cm.Closed += (_, _) =>
                    {
                        if (_LastKnownPopup == cm)
                            _LastKnownPopup = null;
                        OnDropDownClosed();
                    };
                    // Raised before opening, so handlers can still change the menu or popup.
                    DropDownOpening?.Invoke(this, new ValueEventArgs(cm));
                    IsDropDownOpen = true;
                    cm.Open(this);
                    _LastKnownPopup = cm;
                }
                else if (dropdownValue is Control element)
                {
                    Popup mainPopup;


                    if (trimOptionalPadding)
                    {
                        mainPopup = new Popup
                        {
                            Child = new Border
                            {
                                Child = new ContentControl { Content = element }
                            }
                        };
                        if (TrimPopupPadding)
                            ((Border)mainPopup.Child).Padding = new Thickness(0, 0, 0, 0);
                    }
                    else
                    {
                        mainPopup = new Popup { Child = element };
                    }

                    mainPopup.PlacementTarget = this;
                    // While open, the popup is part of this control's logical and visual trees;
                    // the Closed handler removes it again.
                    LogicalChildren.Add(mainPopup);
                    VisualChildren.Add(mainPopup);
                    mainPopup.IsLightDismissEnabled = true;
                    // In the wrapped case the child is a Border, not a TemplatedControl, so only
                    // unwrapped content such as the option list box gets this button's font size.
                    if (mainPopup.Child is TemplatedControl tc)
                        tc.FontSize = FontSize;
                    mainPopup.Placement = PlacementMode.BottomEdgeAlignedLeft;
                    mainPopup.Margin = new Thickness();

                    mainPopup.Closed += (_, _) =>
                    {
                        if (_LastKnownPopup == mainPopup)
                            _LastKnownPopup = null;
                        // The element is detached from the popup and from its wrapper
                        // ContentControl, so the same DropDown control can be given a parent again
                        // the next time it opens.
                        mainPopup.Child = null!;
                        LogicalChildren.Remove(mainPopup);
                        VisualChildren.Remove(mainPopup);

                        if (element.Parent is ContentControl cc)
                            cc.Content = null;

                        OnDropDownClosed();
                    };

                    DropDownOpening?.Invoke(this, new ValueEventArgs(mainPopup));
                    IsDropDownOpen = true;
                    mainPopup.IsOpen = true;
                    _LastKnownPopup = mainPopup;
                }
            }
            finally
            {
                _ProcessingDropDownEvent--;
            }
        }

        /// <summary>
        /// A counter rather than a flag, so nested guarded sections stay guarded until the
        /// outermost one finishes.
        /// </summary>
        private int _ProcessingDropDownEvent = 0;

        void OnDropDownClosed()
        {
            try
            {
                _ProcessingDropDownEvent++;
                // Guarded so that clearing the property does not go back into CloseDropDown.
                IsDropDownOpen = false;
                DropDownClosed?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                _ProcessingDropDownEvent--;
            }
        }

        public event EventHandler<ValueEventArgs>? DropDownOpening;
        public event EventHandler? DropDownClosed;

        /// <summary>
        /// Null until the splitter shape raises Loaded.
        /// </summary>
        private Shape? _Splitter;

        void Splitter_Loaded(object? sender, RoutedEventArgs e)
        {
            _Splitter = sender as Shape;
        }

        /// <summary>
        /// Holds whichever ContextMenu or Popup was opened last, or null once it has closed.
        /// </summary>
        object? _LastKnownPopup;
        public static readonly StyledProperty<IDataTemplate?> SingleOptionTemplateProperty =
            AvaloniaProperty.Register<SplitButton, IDataTemplate?>(nameof(SingleOptionTemplate));
        public static readonly StyledProperty<bool> AlwaysShowBorderProperty =
            AvaloniaProperty.Register<SplitButton, bool>(nameof(AlwaysShowBorder));

        public static readonly StyledProperty<double> ButtonPartOpacityProperty =
            AvaloniaProperty.Register<SplitButton, double>(nameof(ButtonPartOpacity), 1.0);
        
        internal void HandleOptionClick(SplitButtonOption option)
        {
            // The counter is zero here, so this change goes through OnPropertyChanged and closes
            // the popup before the option's own event fires.
            IsDropDownOpen = false;
            option.RaiseClickEvent();
        }
    }
}
