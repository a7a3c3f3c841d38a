/*
 * Shows a list of text lines that the user narrows with a case-insensitive substring filter and
 * checks off, and returns the checked lines when the dialog closes with OK. The model wraps each
 * input line once, and FilteredLines holds only those same wrappers. Check marks therefore survive
 * any change of filter. Setting Filter rebuilds FilteredLines and raises FilterApplied, which the
 * control handles by scrolling the selected row into view.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.Core.Tools;

namespace Dravidor.IDE.GUI.DialogWindows
{
	public partial class LineFilterDialog : UserControl
	{
		private LineFilterDialog(ErrorReporter2 service, ModelImpl model)
		{
			Model = model;
			_Service = service;
			InitializeComponent();
			// Tunnel routing lets this handler see Space before the ListBox's own key handling,
			// and marking it handled stops the default behaviour.
			lstItems.AddHandler(InputElement.KeyDownEvent, ListBox_PreviewKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
			model.FilterApplied += Model_FilterApplied;
		}

		private void Model_FilterApplied(object sender, EventArgs e)
		{
			var firstFilteredItem = lstItems.SelectedItem;
			if (firstFilteredItem != null)
				lstItems.ScrollIntoView(firstFilteredItem);
		}

		public ModelImpl Model { get; }
		readonly ErrorReporter2 _Service;

		private void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Space)
				{
					bool? state = null;
					if (sender is ListBox lb)
						foreach (var item in lb.SelectedItems.OfType<ModelImpl.LineWrapper>())
						{
							// The first selected item flips its own state, and every later
							// selected item copies that result. For example, with a checked item
							// first and an unchecked one second, both end up unchecked.
							var isChecked = state ?? !item.IsChecked;
							state = item.IsChecked = isChecked;
						}

					e.Handled = true;
				}
			}
			catch(Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<string[]>
		{
			readonly LineWrapper[] _Lines;
			string _Filter;
			LineWrapper[] _FilteredLines;

			public ModelImpl(string[] lines)
			{
				_Lines = lines.Select(l => new LineWrapper(l)).ToArray();
				// Runs here so FilteredLines is filled before any binding reads it; nothing is
				// subscribed to FilterApplied yet.
				ApplyFilter();
			}

			public string[] CompleteOrThrow(DialogCloseArgs args)
			{
				if (args.Button != CommonBarButton.OK)
					return null;

				// Reads _Lines, not FilteredLines, so checked lines hidden by the current filter
				// are still returned, in their input order.
				return _Lines.Where(l => l.IsChecked).ArraySelect(l => l.Line);
			}

			public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 service, ModalContentWindow window, BottomButtonBar bar)
			{
				return new LineFilterDialog(service, this);
			}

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

			public event EventHandler FilterApplied;

			private void ApplyFilter()
			{
				// A null or empty filter keeps every line; otherwise a filter of "err" keeps a
				// line such as "Error: x".
				FilteredLines = _Lines.Where(l => string.IsNullOrEmpty(_Filter) || l.Line.IndexOf(_Filter, StringComparison.OrdinalIgnoreCase) != -1).ToArray();
				FilterApplied?.Invoke(this, EventArgs.Empty);
			}

			public LineWrapper[] FilteredLines
			{
				get => _FilteredLines; set
				{
					_FilteredLines = value;
					OnPropertyChanged(nameof(FilteredLines));
				}
			}

			public partial class LineWrapper : NotifyPropertyChangedImpl
			{
				bool _IsChecked;
				public string Line { get; }
				public bool IsChecked { get => _IsChecked; set { _IsChecked = value; OnPropertyChanged(nameof(IsChecked)); } }
				public LineWrapper(string line)
				{
					Line = line;
				}

				public override string ToString() => Line;
			}
		}
	}
}
