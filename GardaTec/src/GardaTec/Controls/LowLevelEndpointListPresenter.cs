/*
 * Shows an array of connection endpoints and turns a click on an item's drop-down into an
 * EndpointSelected event carrying that item's endpoint.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GardaTec.Controls
{
	/// <summary>
	/// Interaction logic for LowLevelEndpointListPresenter.xaml
	/// </summary>
	public partial class LowLevelEndpointListPresenter : UserControl
	{
		public LowLevelEndpointListPresenter()
		{
			this.InitializeComponent();
		}

		public static readonly StyledProperty<ConnectionEndpoint[]> EndpointsProperty = AvaloniaProperty.Register<LowLevelEndpointListPresenter, ConnectionEndpoint[]>(nameof(Endpoints));
		public ConnectionEndpoint[] Endpoints
		{
			get { return GetValue(EndpointsProperty); }
			set { SetValue(EndpointsProperty, value); }
		}

		public event Action<ConnectionEndpoint> EndpointSelected;

		void DropDown_Click(object sender, RoutedEventArgs e)
		{
			// The endpoint comes from the clicked control's DataContext; a sender that is not a
			// Control, or one whose context is not a ConnectionEndpoint, raises nothing.
			if (sender is Control ctrl && ctrl.DataContext is ConnectionEndpoint m)
				EndpointSelected?.Invoke(m);
		}
	}
}
