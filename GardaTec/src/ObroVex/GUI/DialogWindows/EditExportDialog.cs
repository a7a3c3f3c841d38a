/*
 * Exports an AI edit session's changes to a directory, along with a title, an optional icon and
 * details. ModelImpl fills the directory in from project settings and the title and details from
 * the session summary. On OK it validates the input, writes session.xml, a .info file and a .tok
 * change file named after the title, and stores the directory back in project settings.
 */
using Dravidor.Core.Tools;
using ObroVex.Settings;
using System;
using System.IO;
using Avalonia.Controls;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Controls.Basic;

namespace ObroVex.GUI.DialogWindows
{
	public partial class EditExportDialog : UserControl
	{
		readonly ErrorReporter2 _Service;
		public EditExportDialog.ModelImpl Model { get; }
		private EditExportDialog(ErrorReporter2 svc, EditExportDialog.ModelImpl vm)
		{
			Model = vm;
			_Service = svc;
			InitializeComponent();
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<bool>
		{
			readonly AiEditSession _SessionModel;
			string _Directory, _Title, _Icon, _Details;

			public ModelImpl(AiEditSession sessionModel)
			{
				_SessionModel = sessionModel;
				Directory = _SessionModel.host.ProjectInfoProvider.store.Value.EditExportDirectory;
                // The title is written through the out parameter straight into the backing field,
                // so no Title change is raised.
                Details =  sessionModel.GetModelSummary(out _Title);
			}

			public string Directory { get => _Directory;
				set
				{
					_Directory = value;
					OnPropertyChanged(nameof(Directory));
				}
			}

			public string Title { get => _Title;
				set
				{
					_Title = value;
					OnPropertyChanged(nameof(Title));
				}
			}

			public string Icon { get => _Icon;
				set
				{
					_Icon = value;
					OnPropertyChanged(nameof(Icon));
				}
			}

			public string Details { get => _Details;
				set
				{
					_Details = value;
					OnPropertyChanged(nameof(Details));
				}
			}


			public bool CompleteOrThrow(DialogCloseArgs args)
			{
				if (args.Button != CommonBarButton.OK)
					return false;

				// The directory is created before the title and details are checked, so a failed
				// check can leave an empty directory behind.
				if (!System.IO.Directory.Exists(Directory))
					System.IO.Directory.CreateDirectory(Directory);

				if (string.IsNullOrEmpty(Title))
					throw new Exception("Please specify the title");
				if (string.IsNullOrEmpty(Details))
					throw new Exception("Please provide details");

				_SessionModel.SetGuidelines(Path.Combine(Directory, "session.xml"));
				foreach(var f in _SessionModel.ChangedFiles)
				{
					// Both files are named after the title: "Demo" gives Demo.tok and Demo.info.
					var fnTok = Path.Combine(Directory, Title + ".tok");

					using (var info = new StreamWriter(Path.Combine(Directory, Title + ".info")))
					{
						// The .info file holds "#" and the title, then an optional "Icon:" line,
						// then the details.
						info.WriteLine("#" + Title);
						if (!string.IsNullOrEmpty(Icon))
							info.WriteLine("Icon: " + Icon);
						info.WriteLine(Details);
					}

					f.ExportChanges(fnTok);
					// The break means only the first entry in ChangedFiles is exported. With no
					// changed files, only session.xml is written.
					break;

				}

				_SessionModel.host.IdeHost.Owner.Messages.ShowMessage("Changes exported to " + Directory, CommonMessageBoxImageType.Info);
				_SessionModel.host.ProjectInfoProvider.store.Value.EditExportDirectory = Directory;
                // The settings store is only marked unsaved here; it is not written to disk in
                // this method.
                _SessionModel.host.ProjectInfoProvider.store.MarkUnsaved();
                return true;
			}

			public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 svc, ModalContentWindow window, BottomButtonBar buttonBar) => new EditExportDialog(svc, this);
		}
	}
}
