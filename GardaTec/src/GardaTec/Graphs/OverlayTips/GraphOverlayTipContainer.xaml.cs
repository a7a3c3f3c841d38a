/*
 * Frames graph data tips, taking background, border and opacity from a GraphPresenterTheme that is
 * replaced and reapplied whenever the light-theme subscription delivers one. Dispose passes
 * disposal on to its content when that content is disposable.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Graphs.OverlayTips
{
	/// <summary>
	/// Interaction logic for GraphOverlayTipContainer.xaml
	/// </summary>
	public partial class GraphOverlayTipContainer : UserControl, IControlHost, IDisposable
	{
		GraphPresenterTheme _Theme;
		readonly IDisposable _ThemeHandle;

		public GraphOverlayTipContainer()
		{
			// ApplyTheme is not called here, so the default theme reaches the control only after
			// the subscription callback runs.
			_Theme = new GraphPresenterTheme();
			InitializeComponent();

			_ThemeHandle = KeyboardHelper.SubscribeLightTheme<GraphPresenterTheme>(this, a =>
			{
				_Theme = a;
				ApplyTheme();
			});
		}

		void ApplyTheme()
		{
			this.Background = _Theme.DataTipBackground;
			this.BorderBrush = _Theme.DataTipBorder;
			this.Opacity = _Theme.DataTipOpacity;
		}

		public FrameworkElement Control => this;

		public void Dispose()
		{
			(Content as IDisposable)?.Dispose();
		}
	}
}
