using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Xunit;

namespace Dravidor.Tests
{
    public class DialogTests
    {
        /// <summary>A dialog model that offers three buttons and answers with the text of the one pressed.</summary>
        class ChoiceModel : IDialogHost<string>
        {
            public UserControl ConfigureWindowAndCreateControl(AppHost host, ModalContentWindow window, BottomButtonBar buttonBar)
            {
                buttonBar.CustomButtons = "+Yes;No;-Cancel";
                return new UserControl { Content = new TextBlock { Text = "Choose" } };
            }

            public string CompleteOrThrow(CloseArgs args)
            {
                if (args.Code == 2)
                    throw new OperationCanceledException();
                return new[] { "Yes", "No" }[args.Code];
            }
        }

        internal static AppHost CreateHost()
        {
            var host = new AppHost("Test", typeof(DialogTests).Assembly, null);
            var main = new Window();
            main.Show();
            host.SetActiveWindow(main);
            return host;
        }

        /// <summary>Clicks, once the dialog is up, the button of the active window whose caption is <paramref name="caption"/>.</summary>
        internal static void ClickWhenShown(AppHost host, string caption)
            => Dispatcher.UIThread.Post(() => ClickButton(host.GetActiveWindow(), caption), DispatcherPriority.Background);

        /// <summary>Clicks the button of <paramref name="window"/> whose caption (access keys aside) is <paramref name="caption"/>.</summary>
        internal static void ClickButton(Window window, string caption)
        {
            var button = window.GetVisualDescendants().OfType<Button>()
                .First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Replace("_", "").Trim() == caption));
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        [AvaloniaFact]
        public void ShowModelReturnsTheChoiceOfTheBottomButtonPressed()
        {
            var host = CreateHost();
            ClickWhenShown(host, "No");
            Assert.Equal("No", host.ShowModel(new ChoiceModel()));
            Assert.False(host.HasWindows);
        }

        [AvaloniaFact]
        public void MessageBoxQuestionReturnsTheButtonClicked()
        {
            var host = CreateHost();
            ClickWhenShown(host, "No");
            Assert.False(host.Messages.Ask("Save the changes?", CommonMessageBoxImageType.Question));
            ClickWhenShown(host, "Yes");
            Assert.True(host.Messages.Ask("Save the changes?", CommonMessageBoxImageType.Question));
        }
    }
}
