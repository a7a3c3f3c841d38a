/*
 * A drop-down shortcut that lists connection endpoints and opens a serial-port window for the one
 * picked. The nested model loads the endpoint collection lazily, the first time the drop-down
 * opens, and passes each later open or close on to that collection. Choosing an endpoint closes
 * the drop-down first and then opens a window by the endpoint's name.
 */
using Avalonia.Controls;

namespace Dravidor.IDE.GUI.Auxiliary
{
    /// <summary>
    /// Interaction logic for SerialPortShortcutControl.xaml
    /// </summary>
    public partial class SerialPortShortcutControl : UserControl, IAssociatedNodeView
    {
        public SerialPortShortcutControl(MainController ideService, IMenuElement associatedNode)
        {
            Model = new ModelImpl(ideService);
            AssociatedNode = associatedNode;
            InitializeComponent();
        }

        public ModelImpl Model { get; }
        public IMenuElement AssociatedNode { get; }

        private void LowLevelEndpointListPresenter_EndpointSelected(ConnectionEndpoint endpoint)
        {
            try
            {
                this.Model.ApplyEndpointSelection(endpoint);
            }
            catch { }
        }

        public partial class ModelImpl : Dravidor.Core.Tools.NotifyPropertyChangedImpl
        {
            readonly MainController _IDE;
            EndpointCollection _Endpoints;
            bool _IsDropDownOpen;

            public EndpointCollection Endpoints => _Endpoints;
            public ModelImpl(MainController ide)
            {
                _IDE = ide;
            }

            public void LoadEndpoints()
            {
                // Endpoints are fetched once; later opens reuse the same collection and raise no
                // further change notification.
                if (_Endpoints != null)
                    return;
                _Endpoints = _IDE.GetTerminal(null);
                OnPropertyChanged(nameof(Endpoints));
            }

            public bool IsDropDownOpen
            {
                get => _IsDropDownOpen;
                set
                {
                    // The equality check stops repeated sets of the same value from raising
                    // notifications or toggling the collection again.
                    if (value == _IsDropDownOpen)
                        return;
                    _IsDropDownOpen = value;
                    OnPropertyChanged(nameof(IsDropDownOpen));
                    if (value)
                        LoadEndpoints();
                    // Loading runs before this line, so an open always reaches a collection; a
                    // close that comes before any open finds it null and is skipped.
                    _Endpoints?.EndpointSelectorOpen = value;
                }
            }

            public void ApplyEndpointSelection(ConnectionEndpoint endpoint)
            {
                IsDropDownOpen = false;
                // A null endpoint, or one with a null name, only closes the drop-down.
                var serialPort = endpoint?.Name;
                if (serialPort != null)
                    _IDE.toolWindows.OpenSerialPort(serialPort);
            }
        }
    }
}
