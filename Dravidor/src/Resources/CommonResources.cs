using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;

namespace Dravidor.GUI.Portable.Controls
{
    /// <summary>
    /// The resources that markup includes from avares://DravidorPortableGUI/Resources/CommonResources.axaml:
    /// the constants (margins, boolean lists...), the converters and the horizontal items panel.
    /// </summary>
    public class CommonResources : ResourceDictionary
    {
        public CommonResources()
        {
            XamlNamespaceProviders.PopulateCommonResources(null, this);
        }

        public static object CreateItemsPanel(IServiceProvider serviceProvider)
            => new FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal });
    }
}
