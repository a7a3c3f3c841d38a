using System;
using System.Windows;

namespace GardaTec.Controls
{
	/// <summary>
	/// Interaction logic for LowLevelEndpointSelector.xaml
	/// </summary>
	public partial class LowLevelEndpointSelector : System.Windows.Controls.UserControl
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

		public static readonly DependencyPropertyBuilder<EndpointCollection> CollectionProperty = DependencyPropertyBuilder<EndpointCollection>.Register<LowLevelEndpointSelector>(nameof(Collection), default(EndpointCollection), PropertyFlags.None);
		public EndpointCollection Collection
		{
			get { return CollectionProperty.GetValue(this); }
			set { CollectionProperty.SetValue(this, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (((PropertyChangeFilter)CollectionProperty).Matches(e.Property))
			{
				// Mirrors the dependency property into the model so bindings to Model.Collection
				// see every new value, including null.
				Model.Collection = e.NewValue as EndpointCollection;
			}
		}

		public ModelImpl Model { get; }

		private void ListPresenter_EndpointSelected(ConnectionEndpoint obj)
		{
			try
			{
				// With no collection set, a selection is ignored; restart errors are reported as
				// non-fatal.
				if (Model.Collection != null)
					Model.Collection.RestartWithEndpoint(obj);
			}
			catch (Exception ex)
			{
				ErrorReporter2.ReportNonFatalError(this, ex);
			}
		}
	}
}
