/*
 * Code-behind for an editing page over a caller-supplied SnippetTreeViewModel. Two buttons add a
 * Group or a Technique item to that model. A third button toggles all options on whichever
 * EntityTypeFilter is its data context. Each handler catches any exception and passes it to
 * ShowError.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObroVex.GUI.Augmentations
{
    /// <summary>
    /// Interaction logic for AIEditTemplateEditingPage.xaml
    /// </summary>
    public partial class AIEditTemplateEditingPage : UserControl
    {
        public AIEditTemplateEditingPage(SnippetTreeViewModel model)
        {
            // Set before InitializeComponent because the get-only property raises no change
            // notification, so markup reading it while loading must find it already set.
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

        private void NewEditTemplate_Click(object sender, RoutedEventArgs e)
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

        private void ToggleAllFilters_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the sender is not a Control, or its DataContext is not an EntityTypeFilter,
                // the click does nothing.
                if ((sender as Control)?.DataContext is EntityTypeFilter c)
                    c.ToggleAll();
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }
    }
}
