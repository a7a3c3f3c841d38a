/*
 * Asks for a file name in a modal pane: Run seeds a ModelImpl with the given name and passes it to
 * the page service, which uses ConfigureWindowAndCreateControl to build this view and
 * CompleteOrThrow to turn the pressed button into the returned name.
 */
using Avalonia.Controls;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.IDE.GUI.DialogWindows
{
    public partial class NewFileDialog : UserControl
    {
        private readonly IPageService _Service;

        private NewFileDialog(IPageService service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
        }

        public static string Run(IPageService service, string fname)
            => service.RunModalStandardPane(new ModelImpl(fname));

        public ModelImpl Model { get; }

        public class ModelImpl : Dravidor.Core.Tools.NotifyPropertyChangedImpl, IStandardModalPaneModel<string>
        {
            private string _Name;

            public ModelImpl(string fname)
            {
                _Name = fname;
            }

            public string Name
            {
                get => _Name;
                set
                {
                    _Name = value;
                    // Notifies listeners of the new value, and is raised even when the value is
                    // unchanged.
                    OnPropertyChanged(nameof(Name));
                }
            }

            /// <summary>
            /// Any button other than OK gives null, so a caller of this method must handle null as
            /// well as a name.
            /// </summary>
            public string CompleteOrThrow(ModalPaneResult result) => result.Button == CommonBarButton.OK ? Name : null;

            public UserControl ConfigureWindowAndCreateControl(IPageService service, ModalContentWindow window, BottomButtonBar bar)
                => new NewFileDialog(service, this);
        }


    }
}
