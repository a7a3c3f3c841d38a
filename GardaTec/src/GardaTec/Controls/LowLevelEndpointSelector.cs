/*
 * Mirrors the bindable Collection property into an inner notifying model and writes endpoints
 * chosen in the list presenter back as the collection's selected endpoint.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace GardaTec.Controls
{
	/// <summary>
	/// Interaction logic for LowLevelEndpointSelector.xaml
	/// </summary>
	public partial class LowLevelEndpointSelector : UserControl
	{
		public LowLevelEndpointSelector()
		{
			Model = new ModelImpl();
			this.InitializeComponent();
		}
		public class ModelImpl : Dravidor.Core.Tools.NotifyPropertyChangedImpl
		{
			EndpointCollection _Collection;

			public ModelImpl()
			{
			}
			/// <summary>
			/// Each set raises a change notification, even when the same collection is assigned
			/// again.
			/// </summary>
			public EndpointCollection Collection
			{
				get => _Collection;
				set
				{
					_Collection = value;
					OnPropertyChanged(nameof(Collection));
				}
			}
		}

		public static readonly StyledProperty<EndpointCollection> CollectionProperty = AvaloniaProperty.Register<LowLevelEndpointSelector, EndpointCollection>(nameof(Collection));
		public EndpointCollection Collection
		{
			get { return GetValue(CollectionProperty); }
			set { SetValue(CollectionProperty, value); }
		}

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == CollectionProperty)
			{
				// A null value or one of another type leaves Model.Collection null.
				Model.Collection = e.NewValue as EndpointCollection;
			}
		}

		public ModelImpl Model { get; }

		/// <summary>
		/// With no collection the choice is dropped; an exception from setting SelectedEndpoint is
		/// passed to AppHost.ReportException rather than escaping the event.
		/// </summary>
		private void ListPresenter_EndpointSelected(ConnectionEndpoint obj)
		{
			try
			{
				if (Model.Collection != null)
					Model.Collection.SelectedEndpoint = obj;
			}
			catch (Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}
	}
}
