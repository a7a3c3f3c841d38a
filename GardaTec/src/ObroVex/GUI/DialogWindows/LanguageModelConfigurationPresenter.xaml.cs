/*
 * Hosts a ModelConfigViewModel through the Configurator dependency property. The property is
 * registered once in the static constructor with no default value and no flags, so the markup can
 * bind to it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObroVex.GUI.DialogWindows
{
    /// <summary>
    /// Interaction logic for LanguageModelConfigurationPresenter.xaml
    /// </summary>
    public partial class LanguageModelConfigurationPresenter : UserControl
    {
        static LanguageModelConfigurationPresenter()
        {
            ConfiguratorProperty = DependencyPropertyBuilder<ModelConfigViewModel>.Register<LanguageModelConfigurationPresenter>("Configurator", null, PropertyFlags.None);
        }

        public LanguageModelConfigurationPresenter()
        {
            this.InitializeComponent();
        }

        public ModelConfigViewModel Configurator
        {
            get => ConfiguratorProperty.Get(this);
            set => ConfiguratorProperty.Set(this, value);
        }
    }
}
