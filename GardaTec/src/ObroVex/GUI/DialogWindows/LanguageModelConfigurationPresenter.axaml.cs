/*
 * An Avalonia user control that exposes a nullable ModelConfigViewModel through the styled
 * Configurator property, so its markup can bind to it.
 */
using Avalonia;
using Avalonia.Controls;

namespace ObroVex.GUI.DialogWindows
{
    public partial class LanguageModelConfigurationPresenter : UserControl
    {
        /// <summary>
        /// Registering a styled property lets bindings and styles set Configurator; with no default
        /// given, it starts as null.
        /// </summary>
        public static readonly StyledProperty<ModelConfigViewModel?> ConfiguratorProperty =
            AvaloniaProperty.Register<LanguageModelConfigurationPresenter, ModelConfigViewModel?>(nameof(Configurator));
        public ModelConfigViewModel? Configurator
        {
            get => GetValue(ConfiguratorProperty);
            set => SetValue(ConfiguratorProperty, value);
        }

        public LanguageModelConfigurationPresenter()
        {
            InitializeComponent();
        }
    }
}
