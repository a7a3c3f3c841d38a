/*
 * Defines a model picker control with two dependency properties. Models holds the shortlisted
 * models, and SelectedModel holds the choice and binds two-way by default, so the selection flows
 * back to its source. A TextFilterModel is created per instance before the markup loads, and the
 * configure button is forwarded as the ConfigureModels event.
 */
using ObroVex.GUI.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObroVex.GUI.Controls
{
    /// <summary>
    /// Interaction logic for AIModelSelector.xaml
    /// </summary>
    public partial class AIModelSelector : UserControl
    {
        public static readonly DependencyPropertyBuilder<ShortlistedModelWrapper[]> ModelsProperty;
        public static readonly DependencyPropertyBuilder<ShortlistedModelWrapper> SelectedModelProperty;

        static AIModelSelector()
        {
            ModelsProperty = DependencyPropertyBuilder<ShortlistedModelWrapper[]>.Register<AIModelSelector>("Models", null, PropertyFlags.None);
            SelectedModelProperty = DependencyPropertyBuilder<ShortlistedModelWrapper>.Register<AIModelSelector>("SelectedModel", null, PropertyFlags.BindsTwoWayByDefault);
        }

        public AIModelSelector()
        {
            Filter = new TextFilterModel();
            this.InitializeComponent();
        }

        public TextFilterModel Filter { get; }

        public ShortlistedModelWrapper[] Models
        {
            get => ModelsProperty.Get(this);
            set => ModelsProperty.Set(this, value);
        }

        public ShortlistedModelWrapper SelectedModel
        {
            get => SelectedModelProperty.Get(this);
            set => SelectedModelProperty.Set(this, value);
        }

        public event EventHandler<RoutedEventArgs> ConfigureModels;

        private void ConfigureModels_Click(object sender, RoutedEventArgs e)
        {
            // Raised with this control as sender and the original routed arguments; nothing
            // happens when no handler is attached.
            this.ConfigureModels?.Invoke(this, e);
        }
    }
}
