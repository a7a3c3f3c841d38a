/*
 * Shows a drop-down of low-level endpoints for a workspace node and stores the chosen serial port
 * as the IDE's last used port. The nested model loads the endpoint list only when the drop-down
 * first opens, and switches the list's polling on and off as the drop-down opens and closes. On
 * selection it closes the drop-down before storing the port name.
 */
using Avalonia.Controls;
using Avalonia.Media;

using DravidorDevAPI;
using GardaTec.Controls;

using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Building;

namespace Dravidor.IDE.GUI.Auxiliary
{
    public partial class SerialPortShortcutControl : UserControl, INodeAssociatedControl
    {
        public SerialPortShortcutControl(IIDE ide, IWorkspaceNode associatedNode)
        {
            Model = new ModelImpl(ide);
            AssociatedNode = associatedNode;
            InitializeComponent();
        }

        public ModelImpl Model { get; }
        public IWorkspaceNode AssociatedNode { get; }

        private void LowLevelEndpointListPresenter_EndpointSelected(ILowLevelEndpoint obj)
        {
            try
            {
                Model.ApplyEndpointSelection(obj);
            }
            catch
            {
            } //This is called indirectly from menu item handler, so we don't want any exceptions to bubble to the framework.
        }

        public class ModelImpl : NotifyPropertyChangedImpl
        {
            /// <summary>
            /// Null until the drop-down is first opened, then kept for the model's lifetime.
            /// </summary>
            LowLevelEndpointList _Endpoints;
            readonly IIDE _IDE;
            bool _IsDropDownOpen;

            public LowLevelEndpointList Endpoints => _Endpoints;

            public ModelImpl(IIDE ide)
            {
                _IDE = ide;
            }

            public void LoadEndpoints()
            {
                // Loads at most once; later calls keep the existing list.
                if (_Endpoints != null)
                    return;

                // Called with a null filter argument; the change notification lets bindings pick
                // up the new list.
                _Endpoints = _IDE.GetFilteredLowLevelEnumerator(null);
                OnPropertyChanged(nameof(Endpoints));
            }

            public bool IsDropDownOpen
            {
                get => _IsDropDownOpen;
                set
                {
                    // Unchanged values are ignored, which avoids redundant notifications and
                    // repeated polling toggles.
                    if (value  == _IsDropDownOpen)
                        return;
                    _IsDropDownOpen = value;
                    OnPropertyChanged(nameof(IsDropDownOpen));
                    // The list is loaded before the polling toggle below, so the first opening
                    // already has a list to switch on.
                    if (value)
                        LoadEndpoints();

                    //Turn on/off polling for COM ports in LowLevelEndpointListPresenter
                    if (_Endpoints != null)
                        _Endpoints.SetHasClient(value);
                }
            }

            public void ApplyEndpointSelection(ILowLevelEndpoint i)
            {
                // Closing first also turns polling off through the setter, even when the selection
                // yields no port.
                IsDropDownOpen = false;
                string port = i?.GetCOMPortName();
                // A null selection or an endpoint without a COM port name leaves the last used
                // port unchanged.
                if (port != null)
                {
                    _IDE.Configuration.SetLastUsedPort(port);
                }
            }
        }
    }
}
