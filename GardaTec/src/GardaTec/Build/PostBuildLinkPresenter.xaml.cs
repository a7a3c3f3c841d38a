/*
 * Shows a set of post-build links and runs a link's action when its element is clicked, passing
 * any exception to the control's error reporting instead of letting it leave the click handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Tools;
using DravidorDevTools;
using DravidorDevTools.Tools;

namespace GardaTec.Build
{
	public partial class PostBuildLinkPresenter : UserControl
	{
		public PostBuildLinkPresenter()
		{
			InitializeComponent();
		}

		public PostBuildLink[] Links {
			get { return LinksProperty.GetValue(this); }
			set { LinksProperty.SetValue(this, value); }
		}

		static DependencyPropertyEx<PostBuildLink[]> LinksProperty = DependencyPropertyBuilder<PostBuildLink[]>.Create<PostBuildLinkPresenter>(nameof(Links), null, PropertyFlags.None);

		private void HandlePostBuildLink_Click(object sender, RoutedEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is PostBuildLink link)
				try
				{
					link.Action();
				}
				catch (Exception ex)
				{
					this.Report(ex);
				}
		}
	}
}
