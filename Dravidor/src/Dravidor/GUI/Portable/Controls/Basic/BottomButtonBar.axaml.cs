/*
 * A bar of dialog buttons whose set is kept by the nested ControllerImpl as an array of
 * ButtonModel items, rebuilt and announced through a Buttons change notification. The array is
 * built from CommonBarButton flags, from a semicolon-separated string, or from IDialogButton
 * objects. Changes to the CommonButtons or CustomButtons styled properties rebuild it, as do the
 * public create methods. A click reads the clicked control's DataContext as a ButtonModel and
 * raises ButtonClicked with that model's type, index and source object.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.Core.Tools;
using Avalonia.Automation;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public partial class BottomButtonBar : UserControl
    {
        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            public ButtonModel[] Buttons
            {
                get => _Buttons;
                set
                {
                    _Buttons = value;
                    OnPropertyChanged("Buttons");
                }
            }
            private ButtonModel[] _Buttons;
            public class ButtonModel : NotifyPropertyChangedImpl
            {
                /// <summary>
                /// Accepts only a single OK, Cancel or Apply flag; a combined value such as
                /// OKCancel reaches the default branch and throws ArgumentException. OK becomes the
                /// default button and Cancel the cancel button.
                /// </summary>
                public ButtonModel(CommonBarButton buttonsType, int buttonIndex)
                {
                    switch (buttonsType)
                    {
                        case CommonBarButton.OK:
                            Text = "_OK";
                            IsDefault = true;
                            break;
                        case CommonBarButton.Cancel:
                            Text = "_Cancel";
                            IsCancel = true;
                            break;
                        case CommonBarButton.Apply:
                            Text = "_Apply";
                            break;
                        default:
                            throw new System.ArgumentException("Invalid button type: " + buttonsType.ToString());
                    }
                    Type = buttonsType;
                    ButtonIndex = buttonIndex;
                }

                /// <summary>
                /// Type is not set here, so it keeps its default value.
                /// </summary>
                public ButtonModel(string text, int buttonIndex, bool enabled = true, bool isDefault = false, bool isCancel = false)
                {
                    Text = text;
                    IsEnabled = enabled;
                    IsDefault = isDefault;
                    IsCancel = isCancel;
                    ButtonIndex = buttonIndex;
                }


                /// <summary>
                /// Keeps the source so a click can report it. When the source implements
                /// IEnabledDialogButton, IsEnabled is copied now and again on each of its changes,
                /// and the change's property name is forwarded to this model's listeners.
                /// </summary>
                public ButtonModel(IDialogButton source, int buttonIndex) : this(source.Text, buttonIndex, true, source.IsDefault, source.IsCancel)
                {
                    InnerModel = source;
                    var dyn = source as IEnabledDialogButton;

                    if (dyn != null)
                    {
                        IsEnabled = dyn.IsEnabled;
                        dyn.PropertyChanged += (o, e) =>
                        {
                            IsEnabled = dyn.IsEnabled;
                            OnPropertyChanged(e.PropertyName);
                        };
                    }
                }

                public string Text { get; }
                /// <summary>
                /// Drops mnemonic underscores, so "_OK" gives "OK".
                /// </summary>
                public string AutomationID { get { return Text?.Replace("_", ""); } }
                public bool IsEnabled { get; set; } = true;
                public bool IsDefault { get; set; }
                public bool IsCancel { get; set; }
                public int ButtonIndex;
                public CommonBarButton Type { get; }
                public IDialogButton InnerModel;
            }
            /// <summary>
            /// Flags are tested in the fixed order OK, Cancel, Apply, and each index is the list
            /// size at the time it is added. For example, OK|Apply gives OK at 0 and Apply at 1. No
            /// matching flags give an empty array.
            /// </summary>
            public void CreateCommonButtons(CommonBarButton buttonsType)
            {
                var list = new System.Collections.Generic.List<ButtonModel>();
                foreach (var button in new[] { CommonBarButton.OK, CommonBarButton.Cancel, CommonBarButton.Apply })
                    if ((buttonsType & button) != 0)
                        list.Add(new ButtonModel(button, list.Count));
                Buttons = list.ToArray();
            }

            /// <summary>
            /// Null is treated as an empty string and yields an empty array. Entries are split on
            /// ';' with empty ones dropped. A leading '+' marks the default button and a leading
            /// '-' marks the cancel button. All leading '+' and '-' characters are trimmed from the
            /// text, so "+Save;-Close" gives default "Save" at 0 and cancel "Close" at 1.
            /// </summary>
            public void CreateCustomButtons(string buttonsString)
            {
                if (buttonsString == null)
                    buttonsString = "";
                var list = new System.Collections.Generic.List<ButtonModel>();

                foreach (var button in buttonsString.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                    list.Add(new ButtonModel(button.TrimStart('+', '-'), list.Count, true, button.StartsWith("+"), button.StartsWith("-")));
                Buttons = list.ToArray();
            }

            public void CreateCustomButtons(IDialogButton[] customButtons)
            {
                // Each model's index equals its position in customButtons.
                Buttons = Enumerable.Range(0, customButtons.Length).ArraySelect(c => new ButtonModel(customButtons[c], c));
            }
        }

        public ControllerImpl Controller { get; } = new ControllerImpl();

        public BottomButtonBar()
        {
            InitializeComponent();
            // Builds the initial buttons from the current CommonButtons value, which is OKCancel
            // unless set otherwise.
            Controller.CreateCommonButtons(CommonButtons);
        }

        public CommonBarButton CommonButtons
        {
            get { return GetValue(CommonButtonsProperty); }
            set { SetValue(CommonButtonsProperty, value); }
        }

        public static readonly StyledProperty<CommonBarButton> CommonButtonsProperty =
            AvaloniaProperty.Register<BottomButtonBar, CommonBarButton>(nameof(CommonButtons), CommonBarButton.OKCancel);

        public string CustomButtons
        {
            get { return GetValue(CustomButtonsProperty); }
            set { SetValue(CustomButtonsProperty, value); }
        }

        public static readonly StyledProperty<string> CustomButtonsProperty =
            AvaloniaProperty.Register<BottomButtonBar, string>(nameof(CustomButtons), null);

        public event System.EventHandler<BarButtonEventArgs> ButtonClicked;

        private void Button_Click(object sender, RoutedEventArgs args)
        {
            // Clicks from controls whose DataContext is not a ButtonModel raise nothing.
            var model = (sender as Control)?.DataContext as ControllerImpl.ButtonModel;
            if (model != null)
            {
                ButtonClicked?.Invoke(this, new BarButtonEventArgs(model.Type, model.ButtonIndex, model.InnerModel));
            }
        }

        /// <summary>
        /// Fixed cancel entry appended by CreateOKCancelButtons after the caller's button.
        /// </summary>
        private class CancelButton : IDialogButton
        {
            public string Text => "Cancel";
            public bool IsDefault => false;
            public bool IsCancel => true;
        }

        public void CreateCustomButtons(IDialogButton[] buttons)
        {
            // Passes a copy of the array, not the caller's own.
            Controller.CreateCustomButtons(buttons.ToArray());
        }

        public void CreateOKCancelButtons(IDialogButton okButton)
        {
            // The caller's button gets index 0 and the cancel button index 1.
            Controller.CreateCustomButtons(new[] { okButton, new CancelButton() });
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Whichever property changed last decides the buttons. Setting CommonButtons replaces
            // any custom buttons, and setting CustomButtons replaces the common ones.
            if (Equals(CommonButtonsProperty, e.Property))
                Controller.CreateCommonButtons((CommonBarButton)e.NewValue);
            else if (Equals(CustomButtonsProperty, e.Property))
                Controller.CreateCustomButtons((string)e.NewValue);
        }
    }
}
