using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using System;
using Avalonia.Media;
using Dravidor.GUI.Portable;
using ObroVex.GUI.Models;

namespace ObroVex.GUI.Augmentations
{
    public partial class AIEditTemplateEditingPage : UserControl
    {
        public AIEditTemplateEditingPage(AIAugmentationsModel model)
        {
            // Model is assigned before InitializeComponent, so it is already set while the markup
            // loads.
            Model = model;
            InitializeComponent();
        }

        public AIAugmentationsModel Model { get; }

        /// <summary>
        /// Asks Model to confirm a new virtual group node; any exception is shown to the user
        /// through ShowError instead of escaping the click handler.
        /// </summary>
        void NewVirtualFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ConfirmNewEditTemplateDataNode(AIAugmentationsModel.NewDataNodeType.VirtualGroup);
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        /// <summary>
        /// Same as the virtual folder handler, but passes the EditTemplate node type.
        /// </summary>
        void NewEditTemplate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ConfirmNewEditTemplateDataNode(AIAugmentationsModel.NewDataNodeType.EditTemplate);
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }
        
        void ToggleAllFilters_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The filter model comes from the clicked control's DataContext, not from Model;
                // if the sender is not a Control or its DataContext is not an
                // EntityTypeFilterModel, model is null and the click does nothing.
                var model = ((StyledElement)(sender as Control))?.DataContext as EntityTypeFilterModel;
                model?.ToggleAllFilters();
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }
    }
}
