/*
 * Code-behind for an Avalonia user control that edits an EnvironmentPresetSet supplied through the
 * Environments styled property. Button handlers create, clone and delete presets and add root
 * variables. Key handlers remove the selected variables or presets. Every handler passes the work
 * to the set or preset object and reports any exception through Report with this control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Linq;

namespace GardaTec.Terminal
{
    public partial class EnvironmentSetEditor : UserControl
    {
        public EnvironmentSetEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registered as a styled property so the set can be bound from XAML; if it is unset, the
        /// handlers' calls on Environments throw and the exception is reported.
        /// </summary>
        public static readonly StyledProperty<EnvironmentPresetSet> EnvironmentsProperty = AvaloniaProperty.Register<EnvironmentSetEditor, EnvironmentPresetSet>("Environments");
        public EnvironmentPresetSet Environments { get => GetValue(EnvironmentsProperty); set => SetValue(EnvironmentsProperty, value); }

        private void CreateNewPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Environments.AddNewPreset();
            }
            catch (Exception ex) { ex.Report(this); }
        }

        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Environments.RemovePreset(this.GetParentWindow(false), Environments.SelectedEnvironment);
            }
            catch (Exception ex) { ex.Report(this); }
        }

        private void ClonePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Environments.ClonePreset(Environments.SelectedEnvironment);
            }
            catch (Exception ex) { ex.Report(this); }
        }

        /// <summary>
        /// The target preset comes from the clicked control's DataContext, not from
        /// SelectedEnvironment, so a button inside a preset's template adds to that preset; any
        /// other DataContext makes this a no-op.
        /// </summary>
        private void AddNewVariable_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ((sender as Control)?.DataContext as EnvironmentPresetSet.CommunicationPresetInfo)?.CreateRootVariable();
            }
            catch (Exception ex) { ex.Report(this); }
        }

        private void ListBox_KeyDown(object sender, Avalonia.Input.KeyEventArgs e)
        {
            try
            {
                // Backspace is handled the same as Delete.
                if (e.Key == Avalonia.Input.Key.Delete || e.Key == Avalonia.Input.Key.Back)
                {
                    var lb = sender as ListBox;
                    if (lb != null)
                    {
                        // ToArray snapshots the selection before removal, since removing variables
                        // can change SelectedItems.
                        var vars = lb.SelectedItems.OfType<EnvironmentPresetSet.CommunicationPresetInfo.Variable>().ToArray();
                        (lb.DataContext as EnvironmentPresetSet.CommunicationPresetInfo)?.RemoveVariables(vars);
                    }
                }
            }
            catch (Exception ex) { ex.Report(this); }
        }

        private void EnvListBox_KeyDown(object sender, Avalonia.Input.KeyEventArgs e)
        {
            try
            {
                if (e.Key == Avalonia.Input.Key.Delete || e.Key == Avalonia.Input.Key.Back)
                {
                    var lb = sender as ListBox;
                    // Presets are removed one call at a time from a copied array, so each removal
                    // may change the selection without disturbing the loop.
                    if (lb != null)
                        foreach (var preset in lb.SelectedItems.OfType<EnvironmentPresetSet.CommunicationPresetInfo>().ToArray())
                            Environments.RemovePreset(this.GetParentWindow(false), preset);
                }
            }
            catch (Exception ex) { ex.Report(this); }
        }

    }
}
