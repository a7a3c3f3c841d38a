/*
 * Code-behind for the session bar header. Its two click handlers ask the model's navigator to show
 * the advanced window or the other files. Any exception is caught and passed to the ErrorReporter3
 * created for this control, so the click event never throws.
 */
using System;
using System.Windows.Controls;
using Dravidor.GUI;

namespace ObroVex.GUI
{
	/// <summary>
	/// Interaction logic for AIEditingSessionBarHeader.xaml
	/// </summary>
	public partial class AIEditingSessionBarHeader
	{
		public SingleFileEditor Model { get; }
		readonly ErrorReporter3 _Service;

		public AIEditingSessionBarHeader(SingleFileEditor model)
		{
			Model = model;
			InitializeComponent();
			_Service = new ErrorReporter3(this);
		}

		private void ShowAdvancedWindow_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				Model.Navigator.ShowAdvancedWindow();
			}
			catch (Exception ex)
			{
				_Service?.ReportException(ex);
			}
		}

		private void ShowOtherFiles_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				Model.Navigator.ShowOtherFiles();
			}
			catch (Exception ex)
			{
				_Service?.ReportException(ex);
			}
		}
	}
}
