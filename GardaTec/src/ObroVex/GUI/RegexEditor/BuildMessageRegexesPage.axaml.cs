/*
 * Avalonia page whose buttons each ask its model to add a node of one type (simple regex, group or
 * multi-line regex), passing any exception to Error so it does not leave the click handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ObroVex.GUI.TroubleshootingWindow;
using Dravidor.GUI.Portable;

namespace ObroVex.GUI.RegexEditor
{
    public partial class BuildMessageRegexesPage : UserControl
    {
        /// <summary>
        /// Model is assigned before InitializeComponent, so it is already set while the XAML markup
        /// loads.
        /// </summary>
        public BuildMessageRegexesPage(BuildMessageRegexesModel model)
        {
            Model = model;
            InitializeComponent();
        }
        public BuildMessageRegexesModel Model { get; }
        private void CreateNewRegex_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.AddOrCreateNewRegex(BuildMessageRegexesModel.RegexNodeType.SimpleRegex);
            }
            catch(Exception ex)
            {
                // The exception is handed to Error, not rethrown.
                this.Error(ex);
            }
        }
        private void CreateNewFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder button maps to the Group node type.
                Model.AddOrCreateNewRegex(BuildMessageRegexesModel.RegexNodeType.Group);
            }
            catch (Exception ex)
            {
                this.Error(ex);
            }
        }
        private void CreateNewMultiLineRegex_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.AddOrCreateNewRegex(BuildMessageRegexesModel.RegexNodeType.MultiLineRegex);
            }
            catch (Exception ex)
            {
                this.Error(ex);
            }
        }
    }
}
