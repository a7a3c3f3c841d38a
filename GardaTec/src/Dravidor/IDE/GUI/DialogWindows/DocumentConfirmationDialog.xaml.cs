/*
 * Shows a modal dialog that lists unsaved documents and asks one question with three buttons. Run
 * wraps a Profile and the item array in a ControllerImpl and hands it to ShowModel.
 * ConfigureWindowAndCreateControl then copies the profile's button captions onto the button bar
 * and builds the view around the controller. When the window closes, CompleteOrThrow turns the
 * close code into true, false or null.
 */
using Dravidor.GUI.Portable.Dialogs;
using Avalonia.Controls;
using DravidorDevTools.Editor.Interfaces;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;

namespace Dravidor.IDE.GUI.DialogWindows
{
    /// <summary>
    /// Interaction logic for DocumentConfirmationWindow.xaml
    /// </summary>
    public partial class DocumentConfirmationDialog : UserControl
    {
        /// <summary>
        /// Set only by the private constructor, so a view exists only when
        /// ConfigureWindowAndCreateControl creates one for its controller.
        /// </summary>
        public DocumentConfirmationDialog.ControllerImpl Controller { get; }
        private DocumentConfirmationDialog(ControllerImpl model)
        {
            Controller = model;
            InitializeComponent();
        }
        /// <summary>
        /// The texts that fill the dialog; ButtonNames is passed unchanged to
        /// BottomButtonBar.CustomButtons.
        /// </summary>
        public struct Profile
        {
            public string Title { get; }
            public string Prompt { get; }
            public string ButtonNames { get; }
            public string Question { get; }
            public Profile(string title, string prompt, string buttons, string question)
            {
                Title = title;
                Prompt = prompt;
                ButtonNames = buttons;
                Question = question;
            }
        }

        /// <summary>
        /// Profile used to ask whether unsaved files should be saved.
        /// </summary>
        static public Profile SaveProfile = new Profile("Confirm file save",
            "The following files are unsaved:", "+_Save;Do_n't Save;-_Cancel",
            "Would you like to save them?");

        /// <summary>
        /// Profile used when unsaved files were also changed outside the editor.
        /// </summary>
        static public Profile ReloadProfile = new Profile("Changed files detected",
            "The following UNSAVED files have been changed externally:", "+_Reload;Do_n't Reload;-_Cancel",
            "Would you like to reload them and lose unsaved changes?");

        public partial class ControllerImpl : IDialogModel<bool?>
        {
            readonly Profile _profile;

            public string Title => _profile.Title;
            public string Prompt => _profile.Prompt;
            public string ButtonNames => _profile.ButtonNames;
            public string Question => _profile.Question;

            public ControllerImpl(Profile profile, NamedItem[] unsavedDescriptions)
            {
                _profile = profile;
                UnsavedEntries = unsavedDescriptions;
            }

            public NamedItem[] UnsavedEntries { get; }

            /// <summary>
            /// Three-state result: code 0 gives true, code 1 gives false, and any other code gives
            /// null.
            /// </summary>
            public bool? CompleteOrThrow(DialogCloseArgs args)
            {
                switch (args.Code)
                {
                    case 0:
                        return true;
                    case 1:
                        return false;
                    default:
                        return null;
                }
            }

            /// <summary>
            /// The button captions must be assigned here, before the view is returned;
            /// serviceProvider and wnd are not used.
            /// </summary>
            public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 serviceProvider, ModalContentWindow wnd, BottomButtonBar buttonBar)
            {
                buttonBar.CustomButtons = ButtonNames;
                return new DocumentConfirmationDialog(this);
            }
        }

        /// <summary>
        /// Returns whatever ShowModel yields for the controller, which is the value CompleteOrThrow
        /// produced.
        /// </summary>
        public static bool? Run(ErrorReporter2 serviceProvider, Profile profile, NamedItem[] unsavedDescriptions)
        {
            return serviceProvider.ShowModel(new ControllerImpl(profile, unsavedDescriptions));
        }
    }
}
