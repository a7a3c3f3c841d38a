/*
 * A menu-bar control that holds a build-configuration host and the menu node it was made for. Its
 * edit button calls Refresh on the host, then closes the configurations drop-down, and reports any
 * exception instead of letting it leave the click handler.
 */
using System;
using System.Reflection.Emit;
using System.Runtime;
using System.Security.Principal;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Dravidor.IDE.GUI.Auxiliary
{
	/// <summary>
	/// Interaction logic for BuildConfigurationSelector.xaml
	/// </summary>
	public partial class BuildConfigurationSelector : UserControl, IAssociatedNodeView
	{
		public IBuildConfigurationHost Selector { get; }

		public BuildConfigurationSelector(IBuildConfigurationHost selector, IMenuElement associatedNode)
		{
			this.Selector = selector;
			this.AssociatedNode = associatedNode;
			InitializeComponent();
		}

		public IMenuElement AssociatedNode { get; }

		private void EditConfigurations_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Selector.Refresh();
				cmbConfigurations.IsDropDownOpen = false;
			}
			catch (Exception ex)
			{
				ErrorReporter2.ReportException(this, ex);
			}
		}
	}
}
