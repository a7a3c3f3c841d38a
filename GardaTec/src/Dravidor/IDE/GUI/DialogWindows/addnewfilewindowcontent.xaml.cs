/*
 * Provides the dialog that asks for a name when adding a new file or creating a subdirectory in a
 * given directory. The isDir flag chosen at construction sets both the window title and the
 * ItemType text, and the typed name is returned as a SettingEntry when OK is pressed.
 */
using System;
using Avalonia.Controls;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.IDE.GUI.DialogWindows
{
    /// <summary>
    /// Interaction logic for AddNewFileWindowContent.xaml
    /// </summary>
    public partial class AddNewFileWindowContent : UserControl
    {
        public ViewModel Model { get; }

        public AddNewFileWindowContent(ViewModel model = null)
        {
            // The model parameter defaults to null, in which case Model stays null.
            Model = model;
            InitializeComponent();
        }

        public partial class ViewModel : NotifyPropertyChangedImpl, IDialogModel<SettingEntry>
        {
            public string Name { get; set; }
            public string Directory { get; }

            public string ItemType => _IsNewDir ? "directory" : "file";

            readonly bool _IsNewDir;

            public ViewModel(string directory, bool isDir)
            {
                Directory = directory;
                _IsNewDir = isDir;
            }

            public SettingEntry CompleteOrThrow(DialogCloseArgs button)
            {
                // Only OK produces a value; a null or empty Name throws with a message instead,
                // and any other button returns default.
                if (button.Button == CommonBarButton.OK)
                    return new SettingEntry
                    {
                        Value = DataExtensions.NullIfEmpty(this.Name) ?? throw new Exception("Please enter a valid file name"),
                    };
                return default;
            }

            public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 _Service, ModalContentWindow w, BottomButtonBar bar)
            {
                w.Title = _IsNewDir ? "Create a subdirectory..." : "Add a new file...";
                return new AddNewFileWindowContent(this);
            }
        }
    }
}
