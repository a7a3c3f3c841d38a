/*
 * Hosts the list and buttons for editing a CommandActionList supplied through the Model dependency
 * property, and forwards add, remove and move requests to it. Every handler does nothing when
 * Model is null, and catches any exception from the model and shows it through ShowErrorMessage,
 * so a failed edit never escapes the event handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravidor.IDE.FolderBasedProject.GUI.Auxiliary
{
    /// <summary>
    /// Interaction logic for CustomActionSequenceEditor.xaml
    /// </summary>
    public partial class CustomActionSequenceEditor : UserControl
    {
        public CustomActionSequenceEditor()
        {
            InitializeComponent();
            // Each time the control gains focus, the model is asked to raise its list-changed
            // notification; losing focus does nothing, and a null Model is skipped.
            this.MonitorFocus(focused => { if (focused)  Model?.RaiseListChanged(); });
        }

        public CommandActionList Model
        {
            get { return (CommandActionList)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register("Model", typeof(CommandActionList), typeof(CustomActionSequenceEditor));

        private void AddCommand_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model?.AddNewAction(null);
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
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
                this.ShowErrorMessage(ex);
            }
        }

        private void ListBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Delete and Backspace both remove the selected entry; other keys are ignored, and
                // e.Handled is left unset.
                if (e.Key == Key.Delete || e.Key == Key.Back)
                    Model?.RemoveSelectedAction();
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // MoveUp passes -1 and MoveDown passes 1 to the same model call, so the sign alone
                // selects the direction.
                Model?.MoveSelectedAction(-1);
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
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
                this.ShowErrorMessage(ex);
            }
        }
    }
}
