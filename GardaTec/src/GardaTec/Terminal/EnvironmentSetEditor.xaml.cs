/*
 * Edits a set of environment presets and their variables, held by the bound EnvironmentManager.
 * Buttons add, clone and delete presets, or add a variable to the preset a button is bound to.
 * Delete or Backspace in either list removes the selected variables or presets. Every handler
 * catches exceptions and reports them through the control, so a failing manager call shows an
 * error instead of escaping the event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor;

namespace GardaTec.Terminal
{
    public partial class EnvironmentSetEditor : UserControl
	{
        public EnvironmentSetEditor()
		{
			InitializeComponent();
		}

		public EnvironmentManager Environments {
			get { return EnvironmentsProperty.GetValue(this); }
			set { EnvironmentsProperty.SetValue(this, value); }
		}

		static DependencyPropertyEx<EnvironmentManager> EnvironmentsProperty = DependencyPropertyBuilder<EnvironmentManager>.Create<EnvironmentSetEditor>(nameof(Environments), null, PropertyFlags.None);

		private void CreateNewPreset_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Environments.AddEnvironment();
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		private void DeletePreset_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Deletion acts on the manager's selected preset and gets a reporter built from
				// this control for any problems it raises.
				Environments.DeleteEnvironment(new ErrorReporter3(this).GetReporter(), Environments.SelectedEnvironment);
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		private void ClonePreset_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Environments.CloneEnvironment(Environments.SelectedEnvironment);
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		private void AddNewVariable_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				((sender as Control)?.DataContext as EnvironmentManager.EnvironmentViewModel)?.AddVariable();
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		private void ListBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Delete || e.Key == Key.Back)
				{
					var lb = sender as ListBox;
					if (lb != null)
					{
						// The selection is copied to an array before removal, so removing items
						// does not change the collection being read.
						var selected = lb.SelectedItems.OfType<EnvironmentManager.EnvironmentViewModel.EnvironmentVariable>().ToArray();
						(lb.DataContext as EnvironmentManager.EnvironmentViewModel)?.RemoveVariables(selected);
					}
				}
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		private void EnvListBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Delete || e.Key == Key.Back)
				{
					var lb = sender as ListBox;
					if (lb != null)
					{
						// Presets are deleted one at a time from a copied selection, each with a
						// fresh reporter built from this control.
						foreach (var env in lb.SelectedItems.OfType<EnvironmentManager.EnvironmentViewModel>().ToArray())
							Environments.DeleteEnvironment(new ErrorReporter3(this).GetReporter(), env);
					}
				}
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}
	}
}
