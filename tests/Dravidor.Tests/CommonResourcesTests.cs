using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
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
    }
}
