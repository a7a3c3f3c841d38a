/*
 * A control that copies its styled Collection property into a nested Model object that raises
 * change notifications. When an endpoint is selected, it finalizes discovery on that collection
 * and shows any error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DravidorDevTools;
using System;

namespace GardaTec.Controls;
public partial class LowLevelEndpointSelector : UserControl
{
	public static readonly StyledProperty<IEndpointCollection> CollectionProperty = AvaloniaProperty.Register<LowLevelEndpointSelector, IEndpointCollection>(nameof(Collection));

	public LowLevelEndpointSelector()
	{
		// Model is assigned before InitializeComponent, so it is already set while the component
		// initializes.
		Model = new ModelImpl();
		InitializeComponent();
		}

	public IEndpointCollection Collection
	{
		get { return GetValue(CollectionProperty); }
		set { SetValue(CollectionProperty, value); }
		}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
	{
		base.OnPropertyChanged(e);

		// Each new Collection value is copied into Model, keeping the two equal.
		if (e.Property == CollectionProperty)
			Model.Collection = (IEndpointCollection)e.NewValue;
		}

	public ModelImpl Model { get; }

	public class ModelImpl : Dravidor.Core.Tools.NotifyPropertyChangedImpl
	{
		private IEndpointCollection _Collection;

		public IEndpointCollection Collection
		{
			get { return _Collection; }
			set { _Collection = value; OnPropertyChanged(); }
			}
		}

	private void ListPresenter_EndpointSelected(ILowLevelEndpoint endpoint)
	{
		try
		{
			// If no collection is set, a selection does nothing.
			Model.Collection?.FinalizeDiscovery(endpoint);
			}
		catch (Exception ex)
		{
			// Errors are shown to the user rather than thrown out of the handler.
			UIExceptionHandler.ShowException(this, ex);
			}
		}
	}
