/*
 * Edits a sequence of custom actions by forwarding button clicks and Delete or Backspace presses
 * to the bound view model. Any exception raised is caught and shown as an error rather than
 * escaping the handler. While Model is null, every handler does nothing.
 */
using System;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.IDE.FolderBasedProject.GUI.Auxiliary;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;

namespace Dravidor.IDE.FolderBasedProject.GUI.Auxiliary
{
	public class CustomActionSequenceEditor : UserControl
	{
		/// <summary>
		/// Styled property behind Model, so the view model can be supplied by binding.
		/// </summary>
		public static readonly StyledProperty<EditableCustomActionSequenceViewModel> ModelProperty =
			AvaloniaProperty.Register<CustomActionSequenceEditor, EditableCustomActionSequenceViewModel>(nameof(Model));

		public CustomActionSequenceEditor()
		{
			InitializeComponent();

			// Refreshes the model's actions only when the focus callback passes true. A false
			// value is ignored.
			this.MonitorFocus(
				(a) =>
				{
					if (a)
						Model?.UpdateActions();
				});
		}

		public EditableCustomActionSequenceViewModel Model
		{
			get { return GetValue(ModelProperty); }
			set { SetValue(ModelProperty, value); }
		}

		private void AddCommand_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model?.AddNewAction(null);
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void RemoveCommand_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model?.RemoveSelectedAction();
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void ListBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				// Delete and Backspace both remove the selected action.
				if (e.Key == Key.Delete || e.Key == Key.Back)
				{
					Model?.RemoveSelectedAction();
				}
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void MoveUp_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Up and down differ only in the offset passed: -1 here, 1 in MoveDown_Click.
				Model?.MoveSelectedAction(-1);
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void MoveDown_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model?.MoveSelectedAction(1);
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		/// <summary>
		/// Passing false skips loading the markup.
		/// </summary>
		public void InitializeComponent(bool loadXaml = true)
		{
			if (loadXaml)
				AvaloniaXamlLoader.Load(this);
		}
	}
}
