/*
 * A modal dialog for choosing which project wizard should import an existing directory. Setting
 * ImportDirectory asks every wizard for import options, keeps the ones that answer, and picks one
 * automatically. Picking a wizard fills in its proposed project name. The Import button or a
 * double-click raises RequestClose, and CompleteOrThrow then checks the choices, asks before
 * overwriting, and builds the result. ConfigureWindowAndCreateControl supplies the service that
 * the overwrite prompt uses.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using DravidorDevTools.Documents;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.Core.Tools;
using System;
using System.IO;
using System.Linq;

namespace GardaTec.Dialogs
{
	public class ImportProjectDialog : UserControl
	{
		private ImportProjectDialog(ServiceProvider service, ModelImpl model)
		{
			Model = model;
			_Service = service;
			InitializeComponent();
		}

		public ModelImpl Model { get; }
		readonly ServiceProvider _Service;

		void AdvancedListBox_MouseDoubleClick(object sender, TappedEventArgs e)
		{
			// A double-click with nothing selected does nothing, so it never reaches the "Please
			// select a project type" error.
			if (Model.SelectedWizard != null)
				Model.TriggerImport();
		}

		public record struct WizardSelectionResult(UserVisibleProjectWizard Wizard, ImportRequest Request);

		public class ModelImpl : NotifyPropertyChangedImpl, ISelectionModelEx<WizardSelectionResult>
		{
			public ModelImpl(UserVisibleProjectWizard[] wizards)
			{
				_Wizards = wizards;
			}

			readonly UserVisibleProjectWizard[] _Wizards;

			public string ImportDirectory
			{
				get => _ImportDirectory;
				set
				{
					_ImportDirectory = value;
					OnPropertyChanged(nameof(ImportDirectory));
					UpdateMatchingWizards();
				}
			}
			string _ImportDirectory;

			void UpdateMatchingWizards()
			{
				// A blank or nonexistent directory clears the list but leaves SelectedWizard as it
				// was.
				if (string.IsNullOrEmpty(_ImportDirectory) || !Directory.Exists(_ImportDirectory))
				{
					MatchingWizards = null;
					return;
				}

				var dir = new DocumentPath(_ImportDirectory);
				// A wizard whose GetImportOptions returns null is dropped, and an empty result
				// becomes null rather than an empty array.
				MatchingWizards = _Wizards.Select(w =>
					{
						var s = w.GetImportOptions(dir);
						if (s == null)
							return null;
						return new WizardWrapper(w, s);
					})
					.WhereNotNullArray()
					.NullIfEmpty();

				// A single match is selected outright; otherwise the match with the highest
				// Summary.Confidence wins, e.g. confidences 2 and 5 select the 5.
				if (MatchingWizards?.Length == 1)
					SelectedWizard = MatchingWizards[0];
				else
					SelectedWizard = MatchingWizards.MaxOrDefaultBy(w => w.Summary.Confidence);
			}

			public string ProjectName
			{
				get => _ProjectName;
				set
				{
					_ProjectName = value;
					OnPropertyChanged(nameof(ProjectName));
				}
			}
			string _ProjectName;

			public WizardWrapper[] MatchingWizards
			{
				get => _MatchingWizards;
				set
				{
					_MatchingWizards = value;
					OnPropertyChanged(nameof(MatchingWizards));
				}
			}
			WizardWrapper[] _MatchingWizards;

			public WizardWrapper SelectedWizard
			{
				get => _SelectedWizard;
				set
				{
					_SelectedWizard = value;
					OnPropertyChanged(nameof(SelectedWizard));
					// Clearing the selection keeps whatever project name is already entered.
					if (value != null)
						ProjectName = value.Summary.ProposedProjectName;
				}
			}

			public class WizardWrapper : NotifyPropertyChangedImpl
			{
				public Enum Icon => Wizard.Icon;
				public string Name => Wizard.Name;

				public WizardWrapper(UserVisibleProjectWizard wizard, WizardImportSummary summary)
				{
					Wizard = wizard;
					Summary = summary;
				}
				public readonly UserVisibleProjectWizard Wizard;
				public readonly WizardImportSummary Summary;
			}
			WizardWrapper _SelectedWizard;
			ServiceProvider _Service;

			public event EventHandler<DialogButtonClickedEventArgs> RequestClose;

			/// <summary>
			/// Only TriggerImport uses this shared instance, and CompleteOrThrow checks the button
			/// type, so this and the instance made in ConfigureWindowAndCreateControl behave the
			/// same.
			/// </summary>
			readonly static ImportButton _ImportButton = new ImportButton();

			class ImportButton : IDialogButton
			{
				public string Text => "Import";
				public bool IsDefault => true;
				public bool IsCancel => false;
			}

			public void TriggerImport()
			{
				// This acts as if Import were pressed, so double-click imports go through the same
				// checks in CompleteOrThrow.
				RequestClose?.Invoke(this, new DialogButtonClickedEventArgs(default, _ImportButton, 0));
			}

			public WizardSelectionResult CompleteOrThrow(DialogButtonClickedEventArgs e)
			{
				// Any other button, such as Cancel, returns a default result without checks.
				if (e.ClickedButton is ImportButton)
				{
					var selected = _SelectedWizard ?? throw new Exception("Please select a project type.");

					if (string.IsNullOrEmpty(_ImportDirectory) || !Directory.Exists(_ImportDirectory))
						throw new Exception("Please select a valid import directory.");

					if (string.IsNullOrEmpty(_ProjectName))
						throw new Exception("Please enter a project name.");

					// ProjectFileName is added to the name as a suffix: name "Foo" with ".proj"
					// gives ImportDirectory/Foo.proj.
					var outPath = Path.Combine(_ImportDirectory, _ProjectName + selected.Summary.ProjectFileName);
					// The overwrite check runs only when the wizard names a project file, and
					// answering no cancels with OperationCanceledException instead of showing a
					// message.
					if (selected.Summary.ProjectFileName != null && File.Exists(outPath))
						if (!_Service.MessageBoxService.ShowMessage($"The '{Path.GetFileName(outPath)}' file already exists in {_ImportDirectory}. Do you want to overwrite it?", Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Question))
							throw new OperationCanceledException();

					var request = new ImportRequest(new DocumentPath(_ImportDirectory), _ProjectName) { SelectedImportOption = selected.Summary };
					return new WizardSelectionResult(selected.Wizard, request);
				}
				return default;
			}

			public UserControl ConfigureWindowAndCreateControl(ServiceProvider service, Dravidor.GUI.Portable.Dialogs.ModalContentWindow window, BottomButtonBar bb)
			{
				// This sets the service that CompleteOrThrow uses for the overwrite question.
				_Service = service;
				bb.CreateOKCancelButtons(new ImportButton());
				return new ImportProjectDialog(service, this);
			}
		}

		public void InitializeComponent(bool loadXaml = true)
		{
			if (loadXaml)
				Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
		}
	}
}
