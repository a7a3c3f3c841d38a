/*
 * Frames overlay data tips with the graph theme's tip background, border and opacity, reapplying
 * them whenever the theme-change callback supplies a theme.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Sas.Presenters.Overlays;
using RallaNor.Shared;

namespace GardaTec.Graphs.OverlayTips
{
	public partial class GraphOverlayTipContainer : UserControl, IOverlayContainer, IDisposable
	{
		private readonly IDisposable _ThemeHandle;

		public GraphOverlayTipContainer()
		{
			InitializeComponent();
			_ThemeHandle = this.ThemeChanged(theme =>
			{
				// This is stored before ApplyTheme runs because ApplyTheme reads the field, not
				// the callback argument.
				_Theme = theme;
				ApplyTheme();
			});
		}

		private void ApplyTheme()
		{
			Background = _Theme.DataTipBackground;
			BorderBrush = _Theme.DataTipBorder;
			Opacity = _Theme.DataTipOpacity;
		}

		private GraphPresenterTheme _Theme = new GraphPresenterTheme();

		public Control Control => this;

		public void Dispose()
		{
			(Content as IDisposable)?.Dispose();
		}

	}
}
