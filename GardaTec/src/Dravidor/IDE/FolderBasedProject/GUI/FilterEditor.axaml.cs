/*
 * Lets the user edit a project's list of hide patterns and whether a .gitignore file is read as an
 * extra filter source. The model copies the patterns out of the settings when it is built, and the
 * view binds to those copies. When Apply is pressed, CompleteOrThrow writes them back into the
 * same settings object.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using FilterSettings = ProjectModels.FolderBasedProject.FilterSettings;
using FilterEntry = ProjectFilterModel.FilterEntry;
using Avalonia.Controls;
using System;
using System.Linq;

namespace Dravidor.IDE.FolderBasedProject.GUI
{
	public partial class FilterEditor : UserControl
	{
		public FilterEditor(FilterEditorModel model)
		{
			Model = model;
			InitializeComponent();
		}

		public FilterEditorModel Model { get; }

		public class FilterEditorModel : NotifyPropertyChangedImpl, IDialogModel<FilterSettings>
		{
			private readonly FilterSettings _Filters;
			private bool _LoadGitignore;
			/// <summary>
			/// Set only by the LoadGitignore setter, so an untouched checkbox leaves any existing
			/// external file name, including one other than .gitignore, as it was.
			/// </summary>
			private bool _LoadGitignoreChanged;
			private string[] _FilterEntries;

			public FilterEditorModel(string mainDirectory, FilterSettings settings)
			{
				MainDirectory = mainDirectory;
				// With null settings, a fresh object is used, so Apply returns new settings
				// instead of null.
				_Filters = settings ?? new FilterSettings();
				_FilterEntries = _Filters.Entries?.Select(q => q.Pattern).ToArray() ?? Array.Empty<string>();
				_LoadGitignore = _Filters.ExternalFilterFileName == ".gitignore";
			}

			public string MainDirectory { get; }

			public bool LoadGitignore
			{
				get => _LoadGitignore;
				set { _LoadGitignore = value; _LoadGitignoreChanged = true; OnPropertyChanged(); }
			}

			public string[] FilterEntries
			{
				get => _FilterEntries;
				set { _FilterEntries = value; OnPropertyChanged(); }
			}

			public FilterSettings CompleteOrThrow(DialogCloseArgs result)
			{
				// Any button other than Apply yields null, which callers take as "keep the old
				// filters".
				if (result.Button != CommonBarButton.Apply)
					return null;

				// Each pattern becomes a Hide entry, so any other action on the original entries
				// is not kept.
				_Filters.Entries = FilterEntries.ArraySelect(e => new FilterEntry(e, FilterAction.Hide));
				if(_LoadGitignoreChanged)
					_Filters.ExternalFilterFileName = _LoadGitignore ? ".gitignore" : null;

				return _Filters;
			}

			public Avalonia.Controls.UserControl ConfigureWindowAndCreateControl(ErrorReporter2 service, ModalContentWindow parent, BottomButtonBar bottomButtonBar) => new FilterEditor(this);
		}
	}
}
