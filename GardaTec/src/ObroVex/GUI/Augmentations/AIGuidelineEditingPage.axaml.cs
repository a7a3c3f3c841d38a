/*
 * Avalonia control that edits AI guideline settings through the view model given to its
 * constructor. Its two click handlers each ask that model to create a new node, a virtual folder
 * or a guideline, and pass any exception to ReportException.
 */
using ObroVex.GUI.Models.Augmentations;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Dravidor.GUI.Portable;

namespace ObroVex.GUI.Augmentations
{
    public partial class AIGuidelineEditingPage : UserControl
    {
        public AIGuidelineEditingPage(AIGuidelineConfigurationViewModel model)
        {
            // Model is assigned before InitializeComponent, so it is already set while the markup
            // loads.
            Model= model;
            InitializeComponent();
        }

        public AIGuidelineConfigurationViewModel Model { get; }

        private void NewVirtualFolder_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                Model.CreateNewNode(AIGuidelineConfigurationViewModel.EditableGuidelineNodeType.VirtualFolder);
            }
            catch (Exception ex)
            {
                // The catch keeps a failure in CreateNewNode from leaving the click handler.
                this.ReportException(ex);
            }
        }

        private void NewGuideline_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                // Differs from the folder handler only in the node type requested.
                Model.CreateNewNode(AIGuidelineConfigurationViewModel.EditableGuidelineNodeType.Guideline);
            }
            catch (Exception ex)
            {
                this.ReportException(ex);
            }
        }
    }
}
