using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Dravidor.Tests
{
    public partial class RuleBasedView : UserControl
    {
        public RuleBasedView() => AvaloniaXamlLoader.Load(this);
    }
}
