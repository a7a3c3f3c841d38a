/*
 * Dialog model and view for editing the filter settings of a folder-based project. The constructor
 * copies the pattern strings and the ".gitignore" flag out of the settings into editable
 * properties. CompleteOrThrow writes those edits back into the same settings object, and only when
 * the dialog ends with OK. ConfigureWindowAndCreateControl supplies a FilterEditor view bound to
 * this model.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.IDE.FolderBasedProject.GUI
{
    /// <summary>
    /// Interaction logic for FilterEditor.xaml
    /// </summary>
    public partial class FilterEditor : UserControl
    {
        public class FilterEditorModel : NotifyPropertyChangedImpl, IDialogModel<ProjectModels.FolderBasedProject.FilterSettings>
        {
            readonly ProjectModels.FolderBasedProject.FilterSettings _Filters;
            string[] _FilterEntries;
            bool _LoadGitignore;
            bool _LoadGitignoreChanged;

            public FilterEditorModel(string mainDirectory, ProjectModels.FolderBasedProject.FilterSettings filters)
            {
                MainDirectory = mainDirectory;
                // Null settings are replaced by a new instance, so that completing the dialog
                // still has an object to fill in and return.
                if(filters == null)
                    filters = new ProjectModels.FolderBasedProject.FilterSettings();
                _Filters = filters;
                // Missing entries become an empty array, so the view always has a non-null list to
                // edit.
                _FilterEntries = _Filters.Entries?.Select(r => r.Pattern).ToArray() ?? Array.Empty<string>();
                // Only the exact name ".gitignore" counts as enabled. Any other external file name
                // reads as false.
                _LoadGitignore = _Filters.ExternalFilterFileName == ".gitignore";
            }

            public string MainDirectory { get; }

            public bool LoadGitignore
            {
                get => _LoadGitignore;
                set
                {
                    _LoadGitignore = value;
                    // This records that the user touched the toggle. An untouched toggle leaves
                    // another external file name, such as a custom one, unchanged on completion.
                    _LoadGitignoreChanged = true;
                    OnPropertyChanged(nameof(LoadGitignore));
                }
            }

            public string[] FilterEntries { get => _FilterEntries; set { _FilterEntries = value; OnPropertyChanged(nameof(FilterEntries)); } }
            public ProjectModels.FolderBasedProject.FilterSettings CompleteOrThrow(DialogCloseArgs args)
            {
                // Any choice other than OK returns null and leaves the settings untouched.
                if (args.LastChoice != CommonBarButton.OK)
                    return null;

                // Every pattern becomes an Exclude entry and replaces the previous entries, so
                // actions other than Exclude are not kept.
                _Filters.Entries = FilterEntries.ArraySelect(e => new DataModel.FilterEntry(e, DataModel.FilterAction.Exclude));
                if(_LoadGitignoreChanged)
                    _Filters.ExternalFilterFileName = _LoadGitignore ? ".gitignore" : null;
                return _Filters;

            }

            public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 service, ModalContentWindow wnd, BottomButtonBar bottomButtonBar)
                => new FilterEditor(this);
        }

        public FilterEditor(FilterEditorModel model)
        {
            Model = model;
            InitializeComponent();
        }

        public FilterEditorModel Model { get; }
    }
}
