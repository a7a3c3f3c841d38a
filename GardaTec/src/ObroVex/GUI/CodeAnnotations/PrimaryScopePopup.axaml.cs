/*
 * An Avalonia control that keeps a popup model and passes its configure-context click to that
 * model, showing any exception as an error.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace ObroVex.GUI.CodeAnnotations
{
	public partial class PrimaryScopePopup : UserControl
	{
		public PrimaryScopePopup(PrimaryScopePopupModel model)
		{
			Model = model;
			InitializeComponent();
		}
		public PrimaryScopePopupModel? Model { get; }

		private void ConfigureContext_Click(object? sender, RoutedEventArgs e)
		{
			// Failures from the model's handler are caught and shown here instead of escaping the
			// click event.
			try
			{
				Model?.ConfigureContext_Click();
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}
	}
}
