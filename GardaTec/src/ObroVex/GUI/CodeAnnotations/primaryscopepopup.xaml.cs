/*
 * Code-behind for a popup that holds an IAnalysisPanel and asks it to Refresh on the
 * ConfigureContext click, reporting any exception through ShowError.
 */
using DravidorDevTools.Parsing.SemanticOutline;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObroVex.GUI.CodeAnnotations
{
    /// <summary>
    /// Interaction logic for PrimaryScopePopup.xaml
    /// </summary>
    public partial class PrimaryScopePopup : UserControl
    {
        public PrimaryScopePopup(IAnalysisPanel model)
        {
            Model = model;
            InitializeComponent();
        }

        public IAnalysisPanel Model { get; }

        private void ConfigureContext_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The constructor does not check its argument, so Model can be null, and then the
                // click does nothing.
                Model?.Refresh();
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }
    }
}
