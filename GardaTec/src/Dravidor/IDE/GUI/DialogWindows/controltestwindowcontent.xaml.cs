/*
 * Supplies the content for a modal dialog: ConfigureWindowAndCreateControl on the model creates
 * the control and hands itself in, and the control exposes that same model as Model. The model
 * also keeps the MainController it was built with in Root.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.IDE.GUI.DialogWindows
{
    /// <summary>
    /// Interaction logic for ControlTestWindowContent.xaml
    /// </summary>
    public partial class ControlTestWindowContent : UserControl
    {
        public ModelImpl Model { get; }

        public ControlTestWindowContent(ModelImpl model)
        {
            // Set before InitializeComponent so Model already holds the model while the XAML
            // content loads.
            Model = model;
            InitializeComponent();
        }

        public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<bool>
        {
            /// <summary>
            /// A public readonly field, so the controller can be read from the model but not
            /// replaced after construction.
            /// </summary>
            public readonly MainController Root;

            public ModelImpl(MainController _IDE)
            {
                Root = _IDE;
            }

            /// <summary>
            /// Every button closes this dialog with true.
            /// </summary>
            public bool CompleteOrThrow(DialogCloseArgs button)
            {
                return true;
            }

            /// <summary>
            /// The window and button bar are left as passed in, so the dialog keeps the title and
            /// buttons the caller's window already has.
            /// </summary>
            public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 _Service, ModalContentWindow w, BottomButtonBar bar)
            {
                return new ControlTestWindowContent(this);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void RebuildSettings_Click(object sender, RoutedEventArgs e)
        {
        }

        private void LoadSettings_Click(object sender, RoutedEventArgs e)
        {

        }
        private void SmartTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
