/*
 * Shows a modal dialog that lists unsaved documents and asks a yes, no or cancel question. Run
 * wraps a Profile and the entries in a ControllerImpl and hands it to the event relay's ShowModal.
 * The controller puts the profile's button labels on the bottom bar and creates the dialog control
 * that is bound to it. When the modal closes, the controller turns its completion code into the
 * nullable bool result.
 */
using Avalonia.Controls;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.IDE.GUI.DialogWindows;
using static Avalonia.Controls.Grid;
using static Dravidor.GUI.Portable.AttachedProperties.ModalContentProperties;

namespace Dravidor.IDE.GUI.DialogWindows
{
    public partial class DocumentConfirmationDialog : UserControl
    {
        /// <summary>
        /// Each ButtonNames string holds three semicolon-separated labels, which are passed
        /// unchanged to the bottom button bar.
        /// </summary>
        public readonly static Profile SaveProfile = new Profile("Confirm file save", "The following files are unsaved:", "+_Save;Do_n't Save;-_Cancel", "Would you like to save them?");
        public readonly static Profile ReloadProfile = new Profile("Changed files detected", "The following UNSAVED files have been changed externally:", "+_Reload;Do_n't Reload;-_Cancel", "Would you like to reload them and lose unsaved changes?");

        /// <summary>
        /// The constructor is private, so only ConfigureWindowAndCreateControl creates this
        /// control. Controller is set before InitializeComponent runs, so it is already available
        /// while the markup loads.
        /// </summary>
        private DocumentConfirmationDialog(ControllerImpl controller)
        {
            Controller = controller;
            InitializeComponent();
        }

        public ControllerImpl Controller { get; }

        public static bool? Run(IEmbeddedContentEventRelay eventRelay, Profile profile, Dravidor.AI.UnsavedDocumentEntry[] unsavedEntries)
        {
            return eventRelay.ShowModal<bool?>(new ControllerImpl(profile, unsavedEntries));
        }

        public struct Profile
        {
            public string Title { get; }
            public string Prompt { get; }
            public string ButtonNames { get; }
            public string Question { get; }

            public Profile(string title, string prompt, string buttonNames, string question)
            {
                Title = title;
                Prompt = prompt;
                ButtonNames = buttonNames;
                Question = question;
            }
        }

        public class ControllerImpl : ModalController<bool?>
        {
            readonly Profile _profile;

            public ControllerImpl(Profile profile, Dravidor.AI.UnsavedDocumentEntry[] unsavedEntries)
            {
                _profile = profile;
                UnsavedEntries = unsavedEntries;
            }


            public string Title => _profile.Title;
            public string Prompt => _profile.Prompt;
            public string ButtonNames => _profile.ButtonNames;
            public string Question => _profile.Question;

            /// <summary>
            /// Code 0 gives true and code 1 gives false. Any other code, such as 2, gives null.
            /// </summary>
            public bool? CompleteOrThrow(JSBridge.ModalCompletionArgs args)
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

            public UserControl ConfigureWindowAndCreateControl(
                IEmbeddedContentEventRelay eventRelay,
                ModalContentWindow window,
                BottomButtonBar bottomButtonBar)
            {
                // The bar gets the profile's labels before the dialog control is created and
                // returned.
                bottomButtonBar.CustomButtons = ButtonNames;
                return new DocumentConfirmationDialog(this);
            }

            /// <summary>
            /// This holds whatever array the constructor received, unchanged.
            /// </summary>
            public Dravidor.AI.UnsavedDocumentEntry[]? UnsavedEntries { get; }
        }
    }
}
