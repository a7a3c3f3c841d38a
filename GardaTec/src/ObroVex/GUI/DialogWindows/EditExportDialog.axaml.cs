/*
 * Provides a dialog view and its model for exporting an editing session to a folder. The model
 * takes its folder from the saved AI editing preferences, and its title and details from the
 * session's proposed values. ConfigureWindowAndCreateControl builds the view bound to that model.
 * CompleteOrThrow runs when a bottom-bar button is clicked: it validates the input, writes the
 * export files and then saves the chosen folder back into the preferences.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.CodeModel.Changes;
using Dravidor.GUI.Portable.Dialogs;
using ObroVex.ProjectModel;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.ExceptionHandling;

namespace ObroVex.GUI.DialogWindows
{
    public partial class EditExportDialog : UserControl
    {
        /// <summary>
        /// Private, so instances are made through ModelImpl.ConfigureWindowAndCreateControl, which
        /// passes the model in before InitializeComponent runs.
        /// </summary>
        private EditExportDialog(IAIAssemblerService service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
        }

        readonly IAIAssemblerService _Service;

        public ModelImpl Model {get;}

        public class ModelImpl : NotifyPropertyChangedImpl, IBottomButtonBarHandler<bool>
        {
            public ModelImpl(SessionModel sessionModel)
            {
                _SessionModel = sessionModel;
                Directory = sessionModel.Workbench.Bundles.AIEditingPreferencesFile.Value.EditExportDirectory;
                // The out argument fills _Title directly instead of going through the Title
                // setter, so no change notification is raised while the model is being
                // constructed.
                Details = sessionModel.CalculateProposedSessionDetails(out _Title);
            }

            readonly SessionModel _SessionModel;

            string _Directory;

            public string Directory
            {
                get => _Directory;
                set
                {
                    _Directory = value;
                    OnPropertyChanged(nameof(Directory));
                }
            }

            string _Title;

            public string Title
            {
                get => _Title;
                set
                {
                    _Title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }

            string _Icon;

            public string Icon
            {
                get => _Icon;
                set
                {
                    _Icon = value;
                    OnPropertyChanged(nameof(Icon));
                }
            }

            string _Details;

            public string Details
            {
                get => _Details;
                set
                {
                    _Details = value;
                    OnPropertyChanged(nameof(Details));
                }
            }

            public bool CompleteOrThrow(BottomBarButtonClickEx ex)
            {
                // Any button other than OK returns false at once, without checks or writes.
                if (ex.Button != CommonBarButton.OK)
                    return false;

                // The folder is created before the title and details are checked, so it can exist
                // even when one of the exceptions below follows.
                if (!System.IO.Directory.Exists(Directory))
                    System.IO.Directory.CreateDirectory(Directory);

                if (string.IsNullOrEmpty(Title))
                    throw new Exception("Please specify the title");
                if (string.IsNullOrEmpty(Details))
                    throw new Exception("Please provide details");

                _SessionModel.SaveSessionFile(Path.Combine(Directory, "session.xml"));

                // Only the first changed file is handled, because the break ends the loop after
                // one pass. With no changed files, neither the .info nor the .tok file is written.
                foreach (var cf in _SessionModel.ChangedFiles)
                {
                    var tokFile = Path.Combine(Directory, Title + ".tok");
                    // Title is used as the file name. For example, the title "Fix" gives Fix.info,
                    // holding "#Fix", an optional "Icon: ..." line and then the details, next to
                    // Fix.tok.
                    using (StreamWriter sw = new StreamWriter(Path.Combine(Directory, Title + ".info")))
                    {
                        sw.WriteLine("#" + Title);
                        if (!string.IsNullOrEmpty(Icon))
                            sw.WriteLine("Icon: " + Icon);
                        sw.WriteLine(Details);
                    }
                    cf.SaveToBinaryFile(tokFile);
                    break;
                }

                _SessionModel.Workbench.Services.MessageBoxService.ShowInformation("Changes exported to " + Directory);
                _SessionModel.Workbench.Bundles.AIEditingPreferencesFile.Value.EditExportDirectory = Directory;
                // Flags the preferences file as changed so the new export folder can be kept when
                // preferences are next saved.
                _SessionModel.Workbench.Bundles.AIEditingPreferencesFile.MarkUnsaved();
                return true;
            }

            public UserControl ConfigureWindowAndCreateControl(IAIAssemblerService service, ModalContentWindow modalContentWindow, BottomButtonBar bottomButtonBar)
            {
                return new EditExportDialog(service, this);
            }
        }
    }
}
