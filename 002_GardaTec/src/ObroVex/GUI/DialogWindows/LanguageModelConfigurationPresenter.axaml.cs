using Avalonia;
using Avalonia.Controls;
using ObroVex.LanguageModels.Configuration;

namespace ObroVex.GUI.DialogWindows
{
    public partial class LanguageModelConfigurationPresenter : UserControl
    {
        /// <summary>
        /// The XAML binds its root DataContext to this property, so a null value hides the whole
        /// panel.
        /// </summary>
        public static readonly StyledProperty<LanguageModelConfigurationInstance?> ConfiguratorProperty =
            AvaloniaProperty.Register<LanguageModelConfigurationPresenter, LanguageModelConfigurationInstance?>(nameof(Configurator));
        public LanguageModelConfigurationInstance? Configurator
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
