using System.Diagnostics.CodeAnalysis;
using Avalonia.Markup.Xaml;
using Avalonia;
using Avalonia.Controls;
using System.CodeDom.Compiler;

namespace ObroVex.Wizards.ModelImport;

[ExcludeFromCodeCoverage]
[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
public partial class CloudConfigurationPage : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
