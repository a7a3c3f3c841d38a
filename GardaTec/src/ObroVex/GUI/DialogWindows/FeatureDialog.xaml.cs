/*
 * Shows a modal notice that a feature will need a paid edition, offering three choices wired to
 * ModelImpl. The dialog framework first calls ConfigureWindowAndCreateControl, which stores the
 * reporter and window and builds the control, so Start and Enter depend on that call having
 * happened. Start begins a trial and Enter shows EditSessionLauncher's modal with the license
 * engine, and both then close the window; Get only opens an external path. Each click handler
 * reports exceptions through ErrorReporter2 instead of letting them escape.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Controls.Basic;

namespace ObroVex.GUI.DialogWindows
{
    /// <summary>
    /// Interaction logic for FeatureDialog.xaml
    /// </summary>
    public partial class FeatureDialog : UserControl
    {
        readonly ErrorReporter2 _Service;

        private FeatureDialog(ErrorReporter2 service, ModelImpl model)
        {
            this.Model = model;
            this._Service = service;
            this.InitializeComponent();
        }

        public ModelImpl Model { get; }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.Start();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportException(this, ex);
            }
        }

        private void Get_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.Get();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportException(this, ex);
            }
        }

        private void Enter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.Enter();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportException(this, ex);
            }
        }

        public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<bool>
        {
            public ModelImpl(string feature, string product, LicenseEngine engine)
            {
                // Only the first character of feature is capitalized, so feature must be non-empty
                // because feature[0] is read. Example: "search" with product "X" gives "Search
                // will require a paid edition of X in the future...".
                Feature = char.ToUpper(feature[0]).ToString() + feature.Substring(1) + " will require a paid edition of " + product
                    + " in the future. You can go back to using other features, purchase an early access license that will work with the stable release, or continue in trial mode.";
                _Engine = engine;
            }

            readonly LicenseEngine _Engine;
            ErrorReporter2 _GUIService;
            ModalContentWindow _Window;

            public string Feature { get; }

            public bool CompleteOrThrow(DialogCloseArgs button)
            {
                // Closing by any button always succeeds and yields true, so the dialog result
                // carries no choice.
                return true;
            }

            public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 service, ModalContentWindow window, BottomButtonBar bar)
            {
                _GUIService = service;
                _Window = window;
                // Only an OK button is shown in the bar; the three actions come from the control's
                // own buttons.
                bar.CommonButtons = CommonBarButton.OK;
                return new FeatureDialog(service, this);
            }

            public void Start()
            {
                _Engine.StartTrial(null);
                // The trial starts before the window closes, so a failure leaves the dialog open
                // and is reported by Start_Click.
                _Window.Close();
            }

            public void Get()
            {
                ErrorReporter2.OpenPath("https://shop.example/buy");
            }

            public void Enter()
            {
                EditSessionLauncher.DisplayModal(_GUIService, _Engine);
                _Window.Close();
            }
        }
    }
}
