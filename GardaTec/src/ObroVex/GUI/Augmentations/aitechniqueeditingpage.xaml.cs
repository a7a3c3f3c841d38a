/*
 * Code-behind for a page bound to a caller-supplied SnippetTreeViewModel, where buttons add either
 * a Group or a Technique item to the model. Exceptions are caught inside each handler and passed
 * to ShowError.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObroVex.GUI.Augmentations
{
    /// <summary>
    /// Interaction logic for AITechniqueEditingPage.xaml
    /// </summary>
    public partial class AITechniqueEditingPage : UserControl
    {
        public AITechniqueEditingPage(SnippetTreeViewModel model)
        {
            // Assigned ahead of InitializeComponent because Model never raises a change
            // notification, so it must hold its value when the markup loads.
            Model = model;
            InitializeComponent();
        }

        public SnippetTreeViewModel Model { get; }

        private void NewVirtualFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.AddItem(SnippetTreeViewModel.ItemType2.Group);
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        private void NewTechnique_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.AddItem(SnippetTreeViewModel.ItemType2.Technique);
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }
    }
}
