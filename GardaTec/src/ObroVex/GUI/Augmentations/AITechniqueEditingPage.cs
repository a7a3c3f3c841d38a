/*
 * Avalonia user control that loads its layout from XAML and edits a workspace config through the
 * model given to its constructor. Its two click handlers ask the model to add a virtual folder or
 * a technique node.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ObroVex.Augmentations;
using ObroVex.GUI.Helpers;
using Dravidor.GUI.Portable;

namespace ObroVex.GUI.Augmentations
{
    public class AITechniqueEditingPage : UserControl
    {
        public AITechniqueEditingPage(AugmentationWorkspaceConfigEditingModel model)
        {
            // Model is assigned before the XAML is loaded, so it is already set while the markup
            // is built.
            Model = model;
            InitializeComponent();
        }

        public AugmentationWorkspaceConfigEditingModel Model { get; }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void NewVirtualFolder_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Any exception from AddNewNode is handed to ExceptionInMainThread.Handle with this
            // page rather than leaving the click handler.
            try { Model.AddNewNode(AugmentationWorkspaceConfigEditingModel.NewNodeKind.VirtualFolder); } catch (Exception ex) { ExceptionInMainThread.Handle(this, ex); }
        }

        private void NewTechnique_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try { Model.AddNewNode(AugmentationWorkspaceConfigEditingModel.NewNodeKind.Technique); } catch (Exception ex) { ExceptionInMainThread.Handle(this, ex); }
        }
    }
}
