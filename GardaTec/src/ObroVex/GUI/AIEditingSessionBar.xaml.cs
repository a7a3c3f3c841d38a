/*
 * Code-behind for the editing-session toolbar. Each button handler forwards the click to the
 * navigator of the SingleFileEditor passed in, to stop, go to the previous step or go to the next
 * one. Any exception from the navigator is caught and handed to the ErrorReporter3 built for this
 * control, so it never escapes the click event.
 */
using System;
using System.Windows.Controls;
using Dravidor.GUI;

namespace ObroVex.GUI
{
	/// <summary>
	/// Interaction logic for AIEditingSessionBar.xaml
	/// </summary>
	partial class AIEditingSessionBar
	{
		public SingleFileEditor Model { get; }
		readonly ErrorReporter3 _Service;

		public AIEditingSessionBar(SingleFileEditor model)
		{
			Model = model;
			InitializeComponent();
			_Service = new ErrorReporter3(this);
		}
		void Stop_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				Model.Navigator.RequestStop();
			}
			catch (Exception ex)
			{
				_Service?.ReportException(ex);
			}
		}

		private void GoBack_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				Model.Navigator.NavigatePrev();
			}
			catch (Exception ex)
			{
				_Service?.ReportException(ex);
			}
		}
		private void GoForward_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				Model.Navigator.NavigateNext();
			}
			catch (Exception ex)
			{
				_Service?.ReportException(ex);
			}
		}
	}
}
