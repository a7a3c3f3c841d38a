/*
 * Lets the user review project references, narrow the list with a name filter, and toggle
 * references on or off. ModelImpl keeps the full array and a filtered view, rebuilding the view
 * whenever Filter changes and once in the constructor. On OK, the optional validator receives the
 * full, unfiltered array and CompleteOrThrow returns true. A tunnelling key handler lets Space
 * toggle every selected editable reference at once.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using DravidorDevTools;
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;

namespace GardaTec.Dialogs
{
    /// <summary>
    /// Interaction logic for ManageReferencesDialog.xaml
    /// </summary>
    public partial class ManageReferencesDialog : UserControl
    {
        public ManageReferencesDialog(ErrorReporter2 service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
            // With tunnel routing, the handler runs before the ListBox's own key handling sees
            // Space.
            listBox.AddHandler(InputElement.KeyDownEvent, ListBox_PreviewKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        public ModelImpl Model { get; }
        readonly ErrorReporter2 _Service;

        public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<bool>
        {
            IProjectReferenceItem[] _References;
            IProjectReferenceItem[] _FilteredReferences;
            string _Filter;
            readonly Action<IProjectReferenceItem[]> _Validator;

            public IProjectReferenceItem[] FilteredReferences
            {
                get => _FilteredReferences;
                private set
                {
                    _FilteredReferences = value;
                    OnPropertyChanged(nameof(FilteredReferences));
                }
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

            void ApplyFilter()
            {
                // With no filter the view is the original array. Otherwise it keeps names
                // containing the filter, ignoring case. For example, "core" matches "LibCore" and
                // "CORE.utils". A null name is treated as "" and never matches a non-empty filter.
                if(string.IsNullOrEmpty(_Filter))
                    FilteredReferences = _References;
                else
                    FilteredReferences = _References?.ArrayWhere(a => (a.Name ?? "").IndexOf(_Filter, StringComparison.OrdinalIgnoreCase) != -1);
            }

            public ModelImpl(IProjectReferenceItem[] references, Action<IProjectReferenceItem[]> validator)
            {
                _References = references;
                _Validator = validator;
                // Run here so FilteredReferences is filled before the dialog first binds to it.
                ApplyFilter();
            }

            public bool CompleteOrThrow(DialogCloseArgs a)
            {
                if (a.Button == CommonBarButton.OK)
                {
                    // Passes _References, not the filtered view, so references hidden by the
                    // filter are included. An exception from the validator propagates out of
                    // CompleteOrThrow.
                    _Validator?.Invoke(_References);
                    return true;
                }
                return false;
            }

            public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 safeDispatcher, ModalContentWindow window, BottomButtonBar buttons)
            {
                return new ManageReferencesDialog(safeDispatcher, this);
            }
        }
        public static bool Run(ErrorReporter2 safeDispatcher, IProjectReferenceItem[] references, Action<IProjectReferenceItem[]> validator = null)
        {
            var winController = new ModelImpl(
                references, validator);
            
            return safeDispatcher.ShowModel<bool>(winController);
        }

        private void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var lb = sender as ListBox;
            if (e.Key == Key.Space && lb != null)
            {
                // Read-only references are left out, so they are never toggled.
                var sel = lb.SelectedItems.OfType<IProjectReferenceItem>().Where(r => r.IsEditable).ToArray();
                // Every selected reference takes the opposite of the first one's state. For
                // example, first unchecked and second checked makes both checked, and a checked
                // first item unchecks them all. An empty selection changes nothing.
                var firstState = sel.FirstOrDefault()?.IsSelected == false;
                foreach (var w in sel)
                {
                    w.IsSelected = firstState;
                }
            }
        }
    }
}
