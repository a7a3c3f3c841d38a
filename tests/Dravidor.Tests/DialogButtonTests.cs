using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Xunit;

namespace Dravidor.Tests
{
    public class DialogButtonTests
    {
        /// <summary>A dialog's own button that may be pressed only once something is chosen.</summary>
        class ImportButton : NotifyPropertyChangedImpl, IEnabledDialogButton
        {
            bool _IsEnabled;
            public string Text => "Import";
            public bool IsDefault => true;
            public bool IsCancel => false;

            public bool IsEnabled
            {
                get => _IsEnabled;
                set
                {
                    _IsEnabled = value;
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }

        [AvaloniaFact]
        public void TheBarDisablesAButtonWhileItsModelSaysSo()
        {
            var import = new ImportButton();
            var bar = new BottomButtonBar();
            bar.CreateOKCancelButtons(import);
            var window = new Window { Content = bar };
            window.Show();
            Button Find(string caption) => window.GetVisualDescendants().OfType<Button>().Single(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == caption));

            Assert.False(Find("Import").IsEnabled);
            Assert.True(Find("Cancel").IsEnabled);
            import.IsEnabled = true;
            Dispatcher.UIThread.RunJobs();
            Assert.True(Find("Import").IsEnabled);
        }
    }
}
