/*
 * Header control that turns two button clicks into calls on the session model's parent, opening
 * the advanced panel or the other-files view. Any exception from either call is caught, then
 * logged and shown through a GUI service built for this control.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.GUI.Portable.Controls.Status;
using Dravidor.GUI.Portable.General;
using Dravidor.GUI.Portable.Utils;

namespace ObroVex.GUI
{
	public partial class AIEditingSessionBarHeader : UserControl
	{
		public AIEditingSessionBase Model { get; }

		AVSharedGUIService _Service;

		public AIEditingSessionBarHeader(AIEditingSessionBase model)
		{
			// Model is assigned before InitializeComponent runs, so it is already set when the
			// markup loads.
			Model = model;
			InitializeComponent();
			_Service = new AVSharedGUIService(this);
		}

		void ShowAdvancedWindow_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			try
			{
				Model.Parent.ShowAdvancedPanel();
			}
			catch (Exception ex)
			{
				_Service?.LogAndDisplayError(ex);
			}
		}

		private void ShowOtherFiles_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Parent.ShowOtherFiles();
			}
			catch (Exception ex)
			{
				_Service?.LogAndDisplayError(ex);
			}
		}
	}
}
