using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.IDE.Framework.Auxiliary;
using Dravidor.IDE.Interfaces;

namespace Dravidor.IDE.GUI.DialogWindows
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindowContent : UserControl
    {
        /// <summary>
        /// Private, so the view is only created by ModelImpl.ConfigureWindowAndCreateControl; Model
        /// is assigned before InitializeComponent so it is already set when the markup loads.
        /// </summary>
        private AboutWindowContent(ErrorReporter2 _Service, ModelImpl modelImpl)
        {
            Model = modelImpl;
            this._Service = _Service;
            InitializeComponent();
        }

        public ModelImpl Model { get; }

        public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<bool>
        {
            public ModelImpl(MainController _IDE)
            {
                var ide = _IDE;
                ProductName = ide.core.ProductName;
                {
                    var version = ide.Owner.GetIDEVersion();
                    // Example: version 3.1 with revision 42 gives "version 3.1 (build 42)"; the
                    // Build component is not shown.
                    VersionText = $"version {version.Major}.{version.Minor} (build {version.Revision})";
                }

                CopyrightLine = ide.Owner.GetCopyrightFooter();
                var model = ide.core.HostControllerIntegration.DocumentSetManager;
                if (model != null)
                {
                    Summary = model.GetAboutWindowSummary(new ServiceHost(ide.core));
                    // Each SummaryChanged rebuilds the summary with a fresh ServiceHost and goes
                    // through the Summary setter, which raises the change notification.
                    model.SummaryChanged += (s, a) => Summary = model.GetAboutWindowSummary(new ServiceHost(ide.core));

                    // The button list is taken from the first summary only; later summary changes
                    // replace Summary but not these buttons. Without a document set manager
                    // _Buttons is not assigned here, which is why the loop below goes through
                    // EnsureNotNull.
                    _Buttons = Summary.Entries;
                }
            }

            public string ProductName { get; }
            public string VersionText { get; }

            public AboutInfo Summary
            {
                get => _Summary;
                private set
                {
                    _Summary = value;
                    OnPropertyChanged("Summary");
                }
            }

            public string CopyrightLine { get; }

            public bool CompleteOrThrow(DialogCloseArgs button)
            {
                // Entry buttons arrive wrapped in ButtonWrapper; any other result, such as the
                // Close button, completes with true.
                if (button.Result is ButtonWrapper wrapper)
                {
                    wrapper.InnerButton.HandleClick();
                    throw new OperationCanceledException();
                }

                return true;
            }

            public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 _Service, ModalContentWindow w, BottomButtonBar bar)
            {
                List<DialogButton> dravidorButtons = new List<DialogButton>();
                foreach (var b in DataExtensions.EnsureNotNull(_Buttons))
                    dravidorButtons.Add(new ButtonWrapper(b));
                // Close is appended after all entries and is both the default and the cancel
                // button.
                dravidorButtons.Add(new CloseButtonModel());
                bar.CreateCustomButtons(dravidorButtons.ToArray());
                return new AboutWindowContent(_Service, this);
            }

            public void OpenProductURL()
            {
                ErrorReporter2.OpenURL(Summary.ProductURL);
            }

            public void OpenEditionsURL()
            {
                ErrorReporter2.OpenURL(Summary.ProductName);
            }

            partial class ButtonWrapper : DialogButton
            {
                public ButtonWrapper(IClickableItem button)
                {
                    InnerButton = button;
                }

                public string Text => InnerButton.Text;
                public bool IsDefault => false;
                public bool IsCancel => false;
            }

            private class CloseButtonModel : DialogButton
            {
                public string Text => "Close";
                public bool IsDefault => true;
                public bool IsCancel => true;
            }
        }

        private void ProductURL_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.OpenProductURL();
            }
            catch (Exception ex)
            {
                // If no parent window is found, the ?. skips the message and the exception is
                // dropped.
                ErrorReporter2.ParentWindowForDescendant(this, false)?.ShowMessage(ex);
            }
        }

        private void CompareEditions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.OpenEditionsURL();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ParentWindowForDescendant(this, false)?.ShowMessage(ex);
            }
        }
    }
}
