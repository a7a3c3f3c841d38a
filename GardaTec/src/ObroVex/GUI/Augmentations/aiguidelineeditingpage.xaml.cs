/*
 * Code-behind for a page that edits a caller-supplied SnippetTreeViewModel. One button adds a
 * Group item and the other adds a Technique item. Any exception from the model is caught and shown
 * through ShowError.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObroVex.GUI.Augmentations
{
    /// <summary>
    /// Interaction logic for AIGuidelineEditingPage.xaml
    /// </summary>
    public partial class AIGuidelineEditingPage : UserControl
    {
        public AIGuidelineEditingPage(SnippetTreeViewModel model)
        {
            // Set before InitializeComponent because this get-only property raises no change
            // notification for markup that binds to it.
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

        private void NewGuideline_Click(object sender, RoutedEventArgs e)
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
