/*
 * Shows a list of package references that the user can narrow by name and toggle, as a modal
 * dialog. Run wraps the array in a ModelImpl and passes it to the application service, which gets
 * the view from ConfigureWindowAndCreateControl and passes the pressed button to CompleteOrThrow.
 * The filter only changes which items are shown, and the callback always receives the full array.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Dravidor;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using System;
using System.Linq;

namespace GardaTec.Dialogs
{
	public partial class ManageReferencesDialog : UserControl
	{
		readonly IApplicationService _Service;

		public ManageReferencesDialog(IApplicationService service, ModelImpl model)
		{
			Model = model;
			_Service = service;
			InitializeComponent();
			// Space pressed on the list toggles every selected editable item together.
			listBox.AddPreviewKeyDownHandler(ListBox_PreviewKeyDown);
		}

		public ModelImpl Model { get; }

		public static bool Run(IApplicationService service, TargetPackageReference[] references, Action<TargetPackageReference[]> onValidateOrReset = null)
		{
			var adapter = new ModelImpl(references, onValidateOrReset);
			return service.ShowModalDialog(adapter);
		}

		void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Space && sender is ListBox lb)
			{
				var sel = lb.SelectedItems.OfType<TargetPackageReference>().Where(q => q.IsEditable).ToArray();
				// The first editable selected item sets the new state: if it is unticked, all
				// become ticked; otherwise all become unticked. With none selected, nothing
				// changes.
				var newState = sel.FirstOrDefault()?.IsSelected == false;
				foreach (var ss in sel)
					ss.IsSelected = newState;
			}
		}

		public class ModelImpl : Dravidor.Core.Tools.NotifyPropertyChangedImpl, IModalDialogAdapter<bool>
		{
			readonly TargetPackageReference[] _References;
			readonly Action<TargetPackageReference[]> _Validator;

			public ModelImpl(TargetPackageReference[] references, Action<TargetPackageReference[]> validator)
			{
				_References = references;
				_Validator = validator;
				// _Filter is still null here, so the initial list is the whole array.
				ApplyFilter();
			}

			TargetPackageReference[] _FilteredReferences;
			public TargetPackageReference[] FilteredReferences
			{
				get => _FilteredReferences;
				private set
				{
					_FilteredReferences = value;
					OnPropertyChanged(nameof(FilteredReferences));
				}
			}

			string _Filter;
			public string Filter
			{
				get => _Filter;
				set
				{
					_Filter = value;
					OnPropertyChanged(nameof(Filter));
					ApplyFilter();
				}
			}

			void ApplyFilter()
			{
				if (string.IsNullOrEmpty(_Filter))
					FilteredReferences = _References;
				else
					FilteredReferences = _References?.ArrayWhere(a => (a.Name ?? "").IndexOf(_Filter, StringComparison.OrdinalIgnoreCase) != -1);
			}

			public bool CompleteOrThrow(ModalDialogCompletionArgs args)
			{
				if (args.Button != CommonBarButton.OK)
					return false;

				// Runs only on OK, and gets every reference, including those hidden by the filter.
				_Validator?.Invoke(_References);
				return true;
			}

			public UserControl ConfigureWindowAndCreateControl(IApplicationService service, ModalContentWindow wnd, BottomButtonBar btnBar)
			{
				return new ManageReferencesDialog(service, this);
			}
		}
	}
}
