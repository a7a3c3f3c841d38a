using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.VisualTree;
using Xunit;

namespace Dravidor.Tests
{
    public enum SampleMode { First, Second, Third }

    public class CommonResourcesTests
    {
        static object Find(IResourceDictionary resources, string key)
            => resources.TryGetResource(key, null, out var value) ? value : null;

        [AvaloniaFact]
        public void PluginMarkupFindsTheSharedResources()
        {
            var resources = new ResourceInclude(new Uri("avares://Dravidor.Tests/")) { Source = new Uri("avares://DravidorPortableGUI/Resources/CommonResources.axaml") }.Loaded;
            Assert.Equal(new[] { false, true }, (bool[])Find(resources, "FalseTrue"));
            Assert.Equal(new Thickness(5, 2, 5, 2), Find(resources, "BasicMargin"));

            var fetcher = (IValueConverter)Find(resources, "EnumValueFetcher");
            var values = ((Array)fetcher.Convert(SampleMode.Second, typeof(object), null, null)).Cast<SampleMode>();
            Assert.Equal(new[] { SampleMode.First, SampleMode.Second, SampleMode.Third }, values);

            var presenter = (IDataTemplate)Find(resources, "EnumValuePresenter");
            var text = (TextBlock)presenter.Build(SampleMode.Third);
            var window = new Window { Content = text };
            text.DataContext = SampleMode.Third;
            window.Show();
            Assert.Equal("Third", text.Text);
        }
    
        [AvaloniaFact]
        public void CompiledMarkupOfAnotherAssemblyIncludesTheSharedResources()
        {
            var view = new PluginLayoutView { DataContext = SampleMode.Second };
            var window = new Window { Content = view };
            window.Show();

            var flag = view.FindControl<ComboBox>("flag");
            Assert.Equal(new Thickness(5, 2, 5, 2), flag.Margin);
            Assert.Equal(true, flag.SelectedItem);
            var modes = view.FindControl<ListBox>("modes");
            Assert.Equal(3, modes.ItemCount);
            modes.UpdateLayout();
            var shown = modes.GetRealizedContainers().Select(c => ((ListBoxItem)c).GetVisualDescendants().OfType<TextBlock>().First().Text);
            Assert.Equal(new[] { "First", "Second", "Third" }, shown);
        }
    }
}
