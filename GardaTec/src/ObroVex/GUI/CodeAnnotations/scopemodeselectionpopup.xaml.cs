/*
 * Code-behind for a popup whose IModeSelector sits in the Model dependency property, so it can be
 * supplied by binding. The RemoveSelf button calls Apply on it, and any exception is shown through
 * ShowError.
 */
using DravidorDevTools.Parsing.SemanticOutline;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObroVex.GUI.CodeAnnotations
{
    /// <summary>
    /// Interaction logic for ScopeModeSelectionPopup.xaml
    /// </summary>
    public partial class ScopeModeSelectionPopup : UserControl
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(IModeSelector), typeof(ScopeModeSelectionPopup));

        public ScopeModeSelectionPopup()
        {
            InitializeComponent();
        }

        public IModeSelector Model
        {
            get => (IModeSelector)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        private void RemoveSelf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The property is registered without a default, so Model stays null until set, and
                // then the click does nothing.
                Model?.Apply();
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }
    }
}
