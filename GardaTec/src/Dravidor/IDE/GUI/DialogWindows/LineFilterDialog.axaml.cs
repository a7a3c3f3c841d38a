/*
 * Shows a modal list of text lines that the user can narrow with a case-insensitive substring
 * filter and tick, and returns the ticked lines when the dialog is confirmed with OK. ModelImpl
 * wraps each input line in a LineWrapper that holds its checked state. It recomputes FilteredLines
 * whenever Filter is set and raises FilterApplied after each pass. The control subscribes to that
 * event to keep the selected line in view, and handles Space in the list to toggle all selected
 * lines together.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace Dravidor.IDE.GUI.DialogWindows
{
    public partial class LineFilterDialog : UserControl
    {
        public class ModelImpl : NotifyPropertyChangedImpl, IModalContentControlModel<string[]>
        {
            public ModelImpl(string[] lines)
            {
                // Lines are wrapped only once, so each line's checked state lives on its wrapper
                // and survives later filter changes.
                _Lines = lines.Select(e => new LineWrapper(e)).ToArray();
                // This runs before any control subscribes, so the initial FilteredLines is the
                // full list because the filter starts out null.
                ApplyFilter();
            }

            public Avalonia.Controls.UserControl ConfigureWindowAndCreateControl(AppModel AppModel, ModalContentWindow window, BottomButtonBar barControl)
            {
                return new LineFilterDialog(AppModel, this);
            }

            public class LineWrapper : NotifyPropertyChangedImpl
            {
                public string Line { get; }
                public LineWrapper(string text)
                {
                    Line = text;
                }

                public override string ToString()
                {
                    return Line;
                }

                bool _IsChecked;

                public bool IsChecked
                {
                    get => _IsChecked;
                    set { _IsChecked = value; OnPropertyChanged(nameof(IsChecked)); }
                }
            }

            LineWrapper[] _Lines;
            string _Filter;
            LineWrapper[] _FilteredLines;

            public string[] CompleteOrThrow(ModalDialogResult result)
            {
                if (result.Button == CommonBarButton.OK)
                    return _Lines.Where(e => e.IsChecked).ArraySelect(i=>i.Line);
                return null;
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

            public event System.EventHandler FilterApplied;
            void ApplyFilter()
            {
                // A null or empty filter keeps every line; otherwise a filter of "err" matches
                // "Error: x" because the comparison ignores case.
                FilteredLines = _Lines.Where(a=>string.IsNullOrEmpty(_Filter) || a.Line.IndexOf(_Filter, System.StringComparison.OrdinalIgnoreCase) != -1).ToArray();
                FilterApplied?.Invoke(this, System.EventArgs.Empty);
            }

            public LineWrapper[] FilteredLines
            {
                get => _FilteredLines;
                set { _FilteredLines = value; OnPropertyChanged(nameof(FilteredLines)); }
            }
        }

        readonly AppModel _Service;

        private LineFilterDialog(AppModel service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
            PropertiesAndCommands.ListBox.BindEnterAndClickBehavior(lstItems, ListBox_PreviewKeyDown);
            model.FilterApplied += Model_FilterApplied;
        }

        private void Model_FilterApplied(object sender, System.EventArgs e)
        {
            // After the list contents change, this scrolls the selected line back into view if
            // there is one.
            var selected = lstItems.SelectedItem;
            if (selected != null)
                lstItems.ScrollIntoView(selected);
        }

        public ModelImpl Model { get; }

        private void ListBox_PreviewKeyDown(object sender, Avalonia.Input.KeyEventArgs e)
        {
            try
            {
                // Every selected line gets the same new state, the inverse of the first selected
                // line's state, so a mixed selection becomes uniform instead of each line
                // flipping; for example, a selection of checked then unchecked leaves both
                // unchecked.
                if (e.Key == Avalonia.Input.Key.Space)
                {
                    bool? newState = null;
                    if (sender is ListBox lb)
                    {
                        foreach (var line in lb.SelectedItems.OfType<ModelImpl.LineWrapper>())
                        {
                            if (newState == null)
                                newState = !line.IsChecked;
                            line.IsChecked = newState.Value;
                        }
                    }
                    // Marking the event handled stops the list from handling Space any further.
                    e.Handled = true;
                }
            }
            catch (System.Exception ex)
            {
                AppModel.TryDisplayExceptionDetails(this, ex);
            }
        }
    }
}
