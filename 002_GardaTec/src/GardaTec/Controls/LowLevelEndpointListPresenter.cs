using System;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Controls
{
	/// <summary>
	/// Interaction logic for LowLevelEndpointListPresenter.xaml
	/// </summary>
	public partial class LowLevelEndpointListPresenter : System.Windows.Controls.UserControl
	{
		public LowLevelEndpointListPresenter()
		{
			this.InitializeComponent();
		}

		public static readonly DependencyPropertyBuilder<ConnectionEndpoint[]> EndpointsProperty = DependencyPropertyBuilder<ConnectionEndpoint[]>.Register<LowLevelEndpointListPresenter>(nameof(Endpoints), default(ConnectionEndpoint[]), PropertyFlags.None);
		public ConnectionEndpoint[] Endpoints
		{
			get { return EndpointsProperty.GetValue(this); }
			set { EndpointsProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Raised with the endpoint whose drop-down was clicked; not raised when nothing is
		/// subscribed.
		/// </summary>
		public event Action<ConnectionEndpoint> EndpointSelected;

		void DropDown_Click(object sender, RoutedEventArgs e)
		{
			// The clicked control's DataContext carries the endpoint; clicks on anything else
			// raise no event.
			if (sender is Control ctrl && ctrl.DataContext is ConnectionEndpoint m)
				EndpointSelected?.Invoke(m);
		}
	}
}
