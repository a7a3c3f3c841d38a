/*
 * Asks the user for a name, prefilled with the value passed in. It returns the edited name when
 * the dialog closes with OK and null otherwise. Run passes a new model to the service's ShowModel,
 * and ConfigureWindowAndCreateControl builds the view around that model.
 */
using Avalonia.Controls;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.IDE.GUI.DialogWindows
{
	public partial class NewFileDialog : UserControl
	{
		private NewFileDialog(ErrorReporter2 service, ModelImpl model)
		{
			Model = model;
			_Service = service;
			InitializeComponent();
		}

		public ModelImpl Model { get; }
		readonly ErrorReporter2 _Service;

		public static string Run(ErrorReporter2 service, string name)
		{
			return service.ShowModel<string>(new ModelImpl(name));
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<string>
		{
			string _Name;

			public ModelImpl(string name)
			{
				_Name = name;
			}

			public string Name { get => _Name; set { _Name = value; OnPropertyChanged(nameof(Name)); } }

			public string CompleteOrThrow(DialogCloseArgs args)
			{
				if (args.Button != CommonBarButton.OK)
					return null;

				// Returned as typed, without any check on content, so an empty string can come
				// back on OK.
				return Name;
			}

			public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 service, ModalContentWindow window, BottomButtonBar bar)
			{
				return new NewFileDialog(service, this);
			}
		}
	}
}
