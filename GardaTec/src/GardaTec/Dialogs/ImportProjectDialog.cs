/*
 * Lets the user pick a folder and a wizard that can import a project from it, in an Avalonia
 * dialog. Setting ImportDirectory asks every wizard for details about that folder. Wizards that
 * answer become MatchingWizards, and one is preselected, which also fills ProjectName from its
 * title. When the dialog closes, CompleteOrThrow checks the choice, folder and name, may ask
 * before overwriting an existing file, and returns the wizard with a DocumentOpenRequest.
 * ConfigureWindowAndCreateControl builds the control and stores the reporter that the overwrite
 * prompt needs.
 */
using Dravidor;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using DravidorDevTools;
using DravidorDevTools.Documents;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;

namespace GardaTec.Dialogs
{
    /// <summary>
    /// Interaction logic for ImportProjectDialog.xaml
    /// </summary>
    public partial class ImportProjectDialog : UserControl
    {
        private ImportProjectDialog(ErrorReporter2 service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
        }

        public ModelImpl Model { get; }
        readonly ErrorReporter2 _Service;

        public record struct WizardSelectionResult(IDocumentLookup Wizard, DocumentOpenRequest Request);

        /// <summary>
        /// The model that's used to show the project import wizard.
        /// </summary>
        public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<WizardSelectionResult>, IDialogModel2
        {
            readonly IDocumentLookup[] _Wizards;
            string _ImportDirectory, _ProjectName;
            WizardWrapper[] _MatchingWizards;
            WizardWrapper _SelectedWizard;
            /// <summary>
            /// Assigned only in ConfigureWindowAndCreateControl. CompleteOrThrow uses it for the
            /// overwrite question, so the model must be shown through that method before it
            /// completes.
            /// </summary>
            ErrorReporter2 _Service;

            public ModelImpl(IDocumentLookup[] wizards)
            {
                _Wizards = wizards;
            }

            // The folder to import the project from.
            public string ImportDirectory
            {
                get => _ImportDirectory;
                set
                {
                    _ImportDirectory = value;
                    OnPropertyChanged(nameof(ImportDirectory));
                    // Re-runs on every assignment. Each new folder therefore reselects a wizard
                    // and can replace ProjectName.
                    UpdateMatchingWizards();
                }
            }

            // Update the list of matching wizards based on the current import directory.
            private void UpdateMatchingWizards()
            {
                // A missing or empty folder clears the list but leaves SelectedWizard as it was.
                // CompleteOrThrow still rejects the folder itself.
                if (string.IsNullOrEmpty(_ImportDirectory) || !Directory.Exists(_ImportDirectory))
                {
                    MatchingWizards = null;
                    return;
                }

                var dir = new DocumentPath(_ImportDirectory);
                // A null result from GetDocumentDetails means the wizard cannot import this
                // folder, so it is dropped. NullIfEmpty turns "no matches" into null, and the
                // selection below becomes null too.
                MatchingWizards = _Wizards.Select(w =>
                {
                    MenuEntry reference = w.GetDocumentDetails(dir);
                    if (reference == null)
                        return null;
                    return new WizardWrapper(w, reference);
                }).WhereNotNullArray().NullIfEmpty();

                // A single match is taken directly. Otherwise the highest Summary.priority wins,
                // and on a tie MaxBy keeps the first. For example, priorities 1, 5, 5 select the
                // first wizard with 5.
                if (MatchingWizards?.Length == 1)
                    SelectedWizard = MatchingWizards[0];
                else
                    SelectedWizard = MatchingWizards?.MaxBy(x => x.Summary.priority);
            }

            //The name of the project to create when importing.
            public string ProjectName
            {
                get => _ProjectName;
                set
                {
                    _ProjectName = value;
                    OnPropertyChanged(nameof(ProjectName));
                }
            }

            /// The wizards that can import a project from the current import directory.
            public WizardWrapper[] MatchingWizards
            {
                get => _MatchingWizards;
                set
                {
                    _MatchingWizards = value;
                    OnPropertyChanged(nameof(MatchingWizards));
                }
            }

            public WizardWrapper SelectedWizard
            {
                get => _SelectedWizard;
                set
                {
                    _SelectedWizard = value;
                    OnPropertyChanged(nameof(SelectedWizard));

                    // Choosing a wizard replaces ProjectName with its title. Clearing the
                    // selection keeps the current name.
                    if (value != null)
                        ProjectName = value.Summary.title;
                }
            }

            public partial class WizardWrapper : NotifyPropertyChangedImpl
            {
                public WizardWrapper(IDocumentLookup wizard, MenuEntry summary)
                {
                    Wizard = wizard;
                    Summary = summary;
                }

                public readonly IDocumentLookup Wizard;
                public readonly MenuEntry Summary;

                public Enum Icon => Wizard.Kind;
                public string Name => Wizard.Title;
            }

            public event EventHandler<DialogCloseArgs> RequestClose;

            public void TriggerImport()
            {
                // Passes the shared ImportButton as Info, so CompleteOrThrow treats a double-click
                // exactly like clicking Import.
                RequestClose?.Invoke(this, new DialogCloseArgs(CommonBarButton.None, _ImportButton, 0));
            }

            public WizardSelectionResult CompleteOrThrow(DialogCloseArgs a)
            {
                // Matches by type, not by instance. Both the static _ImportButton from
                // TriggerImport and the separate instance placed on the button bar are therefore
                // accepted. Any other button yields default, a result with null members.
                if (a.Info is ImportButton)
                {
                    //User clicked the Import button. Validate the fields and create a DocumentOpenRequest object.
                    var w = _SelectedWizard ?? throw new Exception("Please select a project type.");

                    if (string.IsNullOrEmpty(_ImportDirectory) || !Directory.Exists(_ImportDirectory))
                        throw new Exception("Please select a valid import directory.");

                    if (string.IsNullOrEmpty(_ProjectName))
                        throw new Exception("Please enter a project name.");

                    // description acts as a file suffix. For example, folder "C:\src\app", name
                    // "Demo" and description ".ext" give "C:\src\app\Demo.ext". With a null
                    // description the path is just "Demo", and the existence check below is
                    // skipped.
                    var importedFilePath = Path.Combine(_ImportDirectory, _ProjectName + w.Summary.description);

                    // Declining to overwrite throws OperationCanceledException instead of
                    // returning a result.
                    if (w.Summary.description != null && File.Exists(importedFilePath) && !_Service.Messages.Show($"The '{Path.GetFileName(importedFilePath)}' file already exists in {_ImportDirectory}. Do you want to overwrite it?",  CommonMessageBoxImageType.Question))
                        throw new OperationCanceledException();

                    var req = new DocumentOpenRequest(new DocumentPath(_ImportDirectory), _ProjectName, true)
                    {
                        Details = w.Summary
                    };
                    return new WizardSelectionResult(w.Wizard, req);
                }
                else
                    return default;
            }

            class ImportButton : IDialogButton
            {
                public string Text => "Import";

                public bool IsDefault => true;
                public bool IsCancel => false;
            }

            static ImportButton _ImportButton = new ImportButton();

            public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 safeDispatcher, ModalContentWindow window, BottomButtonBar buttons)
            {
                _Service = safeDispatcher;
                buttons.CreateOKCancelButtons(new ImportButton());
                return new ImportProjectDialog(safeDispatcher, this);
            }
        }

        /// <summary>
        /// Ignored while no wizard is selected, so a double-click cannot trigger a failing import.
        /// </summary>
        private void AdvancedListBox_MouseDoubleClick(object sender, TappedEventArgs e)
        {
            if (Model.SelectedWizard != null)
                Model.TriggerImport();
        }
    }
}
