/*
 * Avalonia control with stop, back and forward handlers for an AI editing session; each handler
 * forwards to the model's task manager and shows any exception through a UIService bound to this
 * control.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dravidor.SharedCodeUtils;
using ObroVex.Workspace;
using System;

namespace ObroVex.GUI
{
	internal partial class AIEditingSessionBar : UserControl
	{
		public AIEditingSessionBar(AIEditingSessionModel model)
		{
			// Model is assigned before InitializeComponent, so it is already set while the markup
			// loads.
			Model = model;
			InitializeComponent();
			_Service = new UIService(this);
		}

		public AIEditingSessionModel Model { get; }

		UIService _Service;

		void Stop_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.TaskManager.StopCurrentEditingSession();
			}
			catch (Exception ex)
			{
				// The null-conditional call skips the error display if _Service is not set.
				_Service?.ShowError(ex);
			}
		}

		void GoBack_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.TaskManager.TryGoBack();
			}
			catch (Exception ex)
			{
				_Service?.ShowError(ex);
			}
		}

		void GoForward_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.TaskManager.TryGoForward();
			}
			catch (Exception ex)
			{
				_Service?.ShowError(ex);
			}
		}
	}
}
