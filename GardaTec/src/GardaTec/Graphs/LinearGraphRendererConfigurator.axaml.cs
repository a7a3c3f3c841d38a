/*
 * Hosts a configuration view for a graph renderer. Its model takes the current theme's default
 * colors as suggested colors each time the theme-change callback fires, and raises a
 * property-change notification for them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Sas.Presenters.Overlays;
using RallaNor.Shared;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Specialized;

namespace GardaTec.Graphs
{
	public partial class LinearGraphRendererConfigurator : UserControl
	{
		public LinearGraphRendererConfigurator(IRenderer renderer)
		{
			Renderer = renderer;

			InitializeComponent();

			_ThemeHandle = this.ThemeChanged(e => Model.ApplyTheme(e));
		}

		private readonly IDisposable _ThemeHandle;

		public IRenderer Renderer { get; }
		public ModelImpl Model { get; } = new ModelImpl();

		public class ModelImpl : NotifyPropertyChangedImpl
		{
			public IBrush[] SuggestedColors { get; private set; }

			public void ApplyTheme(GraphPresenterTheme theme)
			{
				// A null theme or a missing color set leaves SuggestedColors null rather than
				// throwing, and the notification below still fires.
				SuggestedColors = theme?.DefaultColors?.AllColors;
				OnPropertyChanged(nameof(SuggestedColors));
			}
		}
	}

}
