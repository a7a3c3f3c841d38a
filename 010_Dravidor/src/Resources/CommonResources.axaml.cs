using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace Dravidor.GUI.Portable.Controls
{
    /// <summary>
    /// The resources that markup includes from avares://DravidorPortableGUI/Resources/CommonResources.axaml:
    /// the constants (margins, boolean lists...), the converters and the horizontal items panel.
    /// </summary>
    public partial class CommonResources : ResourceDictionary
    {
        public CommonResources()
        {
            AvaloniaXamlLoader.Load(this);
            XamlNamespaceProviders.PopulateCommonResources(null, this);
        }

        public static object CreateItemsPanel(IServiceProvider serviceProvider)
            => new FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal });
    }
}
