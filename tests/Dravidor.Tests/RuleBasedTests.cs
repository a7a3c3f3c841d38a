using System.Linq;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Xunit;

namespace Dravidor.Tests
{
    public class RuleBasedTests
    {
        [AvaloniaFact]
        public void LabelShowsTheTextAndImageOfTheMatchingRule()
        {
            var view = new RuleBasedView { DataContext = SampleMode.First };
            new Window { Content = view }.Show();
            var label = view.FindControl<RuleBasedLabel>("label");
            var text = label.GetLogicalDescendants().OfType<TextBlock>().Single();
            Assert.Equal("Always", text.Text);
            Assert.NotNull(label.Rules.LookupRule(SampleMode.First).Image);

            view.DataContext = SampleMode.Third;
            Assert.Equal("Third", text.Text);
        }
    }
}
