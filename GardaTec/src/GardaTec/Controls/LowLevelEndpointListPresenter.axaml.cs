/*
 * Displays an array of endpoint info held in a styled Avalonia property, so markup can bind it,
 * and turns a click on any item whose data context is an endpoint into an EndpointSelected
 * notification.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using System.Xml.Serialization;
using GardaTec.Dialogs;
using GardaTec.DownloadManagement;
using Dravidor.GUI.Portable;


namespace GardaTec.Controls
{
    public partial class LowLevelEndpointListPresenter : UserControl
    {
        public static readonly StyledProperty<LowLevelEndpointInfo[]> EndpointsProperty =
                    AvaloniaProperty.Register<LowLevelEndpointListPresenter, LowLevelEndpointInfo[]>(nameof(Endpoints));

        public LowLevelEndpointListPresenter()
        {
            InitializeComponent();
        }

        public LowLevelEndpointInfo[] Endpoints { get => GetValue(EndpointsProperty); set => SetValue(EndpointsProperty, value); }

        public event Action<LowLevelEndpointInfo> EndpointSelected;

        private void DropDown_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from senders that are not controls, or whose data context is not an endpoint,
            // are ignored, and nothing happens when no handler is subscribed.
            if (sender is Control ctl && ctl.DataContext is LowLevelEndpointInfo te)
            {
                EndpointSelected?.Invoke(te);
            }
        }
    }
}
