/*
 * Code-behind for a page whose three buttons each add one node kind to the shared
 * RegexTestingModel given to the constructor: a rule, a group or a fixed set. Failures are shown
 * through ShowError rather than escaping the click handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DravidorDevTools.RegularExpressions;
using Dravidor.GUI.Portable.Abstractions;

namespace ObroVex.GUI.RegexEditor
{
	/// <summary>
	/// Interaction logic for BuildMessageRegexesPage.xaml
	/// </summary>
	public partial class BuildMessageRegexesPage : UserControl
	{
		public BuildMessageRegexesPage(RegexTestingModel model)
		{
			// Assigned before InitializeComponent because Model raises no change notification, so
			// XAML bindings must find it already set.
			Model = model;
			InitializeComponent();
		}

		public RegexTestingModel Model { get; }

		private void CreateNewRegex_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AddNode(RegexTestingModel.NodeKind.Rule);
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void CreateNewFolder_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AddNode(RegexTestingModel.NodeKind.Group);
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void CreateNewMultiLineRegex_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AddNode(RegexTestingModel.NodeKind.FixedSet);
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}
	}
}
