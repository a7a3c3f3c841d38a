/*
 * Asks the user to choose one entry from a list of icon-and-text items in a modal dialog. Run
 * wraps the items in ModelImpl and shows it through ShowModel. ModelImpl sets the window title,
 * creates the control, and returns the selected item only when the dialog closes with OK. A
 * double-click with a selection closes the dialog as if OK had been pressed.
 */
using Dravidor;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace GardaTec.Dialogs
{
    /// <summary>
    /// Interaction logic for ListBasedSelectionDialog.xaml
    /// </summary>
    public partial class ListBasedSelectionDialog : UserControl
    {
        private ListBasedSelectionDialog(ErrorReporter2 service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
        }

        public ModelImpl Model { get; }
        readonly ErrorReporter2 _Service;

        public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<IIconTextItem>, IDialogModel2
        {
			IIconTextItem[] _Items;
			IIconTextItem _SelectedItem;
			readonly string _Title;

			public string LabelText { get; }

            public IIconTextItem[] Items
            {
                get => _Items;
                set
                {
                    _Items = value;
                    OnPropertyChanged(nameof(Items));
                }
            }

            public event EventHandler<DialogCloseArgs> RequestClose;

            public IIconTextItem SelectedItem
            {
                get => _SelectedItem;
                set
                {
                    _SelectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }

            public ModelImpl(IIconTextItem[] items, string title, string labelText)
            {
                _Items = items;
                _Title = title;
                LabelText = labelText;
            }

            public IIconTextItem CompleteOrThrow(DialogCloseArgs a)
            {
                // Any button other than OK gives null, as does OK with nothing selected, so
                // callers must handle null.
                if (a.Button == CommonBarButton.OK)
                    return SelectedItem;
                return null;
            }

            public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 safeDispatcher, ModalContentWindow window, BottomButtonBar buttons)
            {
                window.Title = _Title;
                return new ListBasedSelectionDialog(safeDispatcher, this);
            }

            internal void SignalDoubleClick()
            {
                if (SelectedItem != null)
                    RequestClose?.Invoke(this, new DialogCloseArgs(CommonBarButton.OK, null, -1));
            }
        }

        public static T Run<T>(ErrorReporter2 safeDispatcher, string title, string labelText, T[] items) where T : class, IIconTextItem
        {
            var winController = new ListBasedSelectionDialog.ModelImpl(
                items,
                title,
                labelText
                );
            // Casting null to T gives null, so a cancelled dialog returns null from Run without an
            // exception.
            return (T)safeDispatcher.ShowModel<IIconTextItem>(winController);
        }

        private void ListBox_MouseDoubleClick(object sender, TappedEventArgs e)
        {
            Model.SignalDoubleClick();
        }

    }
}
