/*
 * Shows a modal window listing named items and returns the one the user picks, typed as the
 * caller's element type. Run wraps the array in a ModelImpl and passes it to ShowModalWindow. The
 * window then asks the model to set its title and build this view, and on closing asks
 * CompleteOrThrow for the result. Double-clicking the list raises RequestClose as if OK were
 * pressed, but only when an item is selected.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace GardaTec.Dialogs;

public partial class ListBasedSelectionDialog : UserControl
{
    private readonly IServiceProvider _Service;

    private ListBasedSelectionDialog(IServiceProvider serviceProvider, ModelImpl model)
    {
        Model = model;
        _Service = serviceProvider;
        InitializeComponent();
    }

    public ModelImpl Model { get; }

    private void ListBox_MouseDoubleClick(object? sender, TappedEventArgs e)
    {
        Model.SignalDoubleClick();
    }

    /// <summary>
    /// The items argument becomes the label text shown with the list; the selectable entries come
    /// from list. A null result passes through the cast as null, which the class constraint allows.
    /// </summary>
    public static T Run<T>(IServiceProvider serviceProvider, string title, string items, T[] list) where T : class, INamed
    {
        return (T)serviceProvider.ShowModalWindow(new ModelImpl(list, title, items));
    }

    public class ModelImpl : NotifyPropertyChangedImpl, IModalContentModel<INamed>, IRequestsClose
    {
        private INamed[] _Items;
        private readonly string _Title;
        private INamed _SelectedItem;

        public string LabelText { get; }

        public INamed[] Items
        {
            get => _Items;
            set
            {
                _Items = value;
                OnPropertyChanged("Items");
            }
        }

        public event System.EventHandler<ModalCloseRequestEventArgs> RequestClose;

        public INamed SelectedItem
        {
            get => _SelectedItem;
            set
            {
                _SelectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        public ModelImpl(INamed[] items, string title, string labelText)
        {
            _Items = items;
            _Title = title;
            LabelText = labelText;
        }

        public INamed CompleteOrThrow(ModalCloseRequestEventArgs args)
        {
            // Any other button returns null, and OK with nothing selected returns null too.
            if (args.Button == CommonBarButton.OK)
                return SelectedItem;
            return null;
        }

        public UserControl ConfigureWindowAndCreateControl(IServiceProvider serviceProvider, ModalContentWindow window, BottomButtonBar buttonBar)
        {
            window.Title = _Title;
            // Each call builds a fresh view bound to this same model, so selection state lives in
            // the model.
            return new ListBasedSelectionDialog(serviceProvider, this);
        }

        internal void SignalDoubleClick()
        {
            // Without this guard, a double-click with no selection would close the window as a
            // confirmed choice that yields null.
            if (SelectedItem != null)
                RequestClose?.Invoke(this, new ModalCloseRequestEventArgs(CommonBarButton.OK, null, -1));
        }
    }
}
