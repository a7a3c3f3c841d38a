using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Dravidor.Tests
{
    public partial class PluginLayoutView : UserControl
    {
        public PluginLayoutView()
        {
            InitializeComponent();
        }
    }
}
