/*
 * Code-behind for a control that holds an IReferenceScopeOptions in the bindable Configurator
 * dependency property. Two buttons step DeterministicScopeDepth up or down by one. They act only
 * when the value also implements IDeterministicScopeConfigurator. Errors go to ShowError.
 */
using DravidorDevTools.Parsing.SemanticOutline;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObroVex.GUI.CodeAnnotations
{
    /// <summary>
    /// Interaction logic for ScopeConfiguratorPresenter.xaml
    /// </summary>
    public partial class ScopeConfiguratorPresenter : UserControl
    {
        /// <summary>
        /// Registered without metadata, so the value is null until it is set or bound.
        /// </summary>
        public static readonly DependencyProperty ConfiguratorProperty =
            DependencyProperty.Register(nameof(Configurator), typeof(IReferenceScopeOptions), typeof(ScopeConfiguratorPresenter));

        public ScopeConfiguratorPresenter()
        {
            InitializeComponent();
        }

        public IReferenceScopeOptions Configurator
        {
            get => (IReferenceScopeOptions)GetValue(ConfiguratorProperty);
            set => SetValue(ConfiguratorProperty, value);
        }

        private void IncreaseDepth_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Configurator is IDeterministicScopeConfigurator c)
                    c.DeterministicScopeDepth = c.DeterministicScopeDepth + 1;
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        private void DecreaseDepth_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The greater-than-zero check stops this button at zero: a depth of 1 becomes 0,
                // and at 0 the click does nothing.
                if (Configurator is IDeterministicScopeConfigurator c && c.DeterministicScopeDepth > 0)
                    c.DeterministicScopeDepth = c.DeterministicScopeDepth - 1;
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }
    }
}
