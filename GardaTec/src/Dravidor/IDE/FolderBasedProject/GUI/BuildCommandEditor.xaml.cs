/*
 * Edits the build commands of a ProjectCommandsModel, and runs the selected action when the
 * run-in-terminal button is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.IDE.FolderBasedProject.GUI
{
    /// <summary>
    /// Interaction logic for BuildCommandEditor.xaml
    /// </summary>
    public partial class BuildCommandEditor : UserControl
    {
        public BuildCommandEditor(ProjectCommandsModel model)
        {
            InitializeComponent();
            Model = model;
        }

        public ProjectCommandsModel Model { get; }

        void RunInTerminal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.RunSelectedAction();
            }
            catch(Exception ex)
            {
                // A failure in the action is shown to the user instead of escaping the click
                // handler.
                this.ShowError(ex);
            }
        }
    }
}
