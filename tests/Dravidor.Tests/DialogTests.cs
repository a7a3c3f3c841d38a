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
    
        /// <summary>A dialog that asks for a name and refuses to close on OK while it is empty.</summary>
        class NameModel : IDialogHost<string>
        {
            public string Name { get; set; } = "";

            public UserControl ConfigureWindowAndCreateControl(AppHost host, ModalContentWindow window, BottomButtonBar buttonBar)
            {
                buttonBar.CustomButtons = "+OK;-Cancel";
                return new UserControl { Content = new TextBlock { Text = "Name?" } };
            }

            public string CompleteOrThrow(CloseArgs args)
            {
                if (args.Code == 1)
                    throw new OperationCanceledException();
                if (string.IsNullOrEmpty(Name))
                    throw new InvalidOperationException("The name is empty");
                return Name;
            }
        }

        [AvaloniaFact]
        public void ADialogThatRefusesToCloseReportsWhyAndStaysOpen()
        {
            var host = CreateHost();
            var model = new NameModel();
            string reported = null;
            bool dialogStayedOpen = false;
            Dispatcher.UIThread.Post(() =>
            {
                var dialog = host.GetActiveWindow();
                Dispatcher.UIThread.Post(() =>
                {
                    // The error box is up over the dialog.
                    var box = host.GetActiveWindow();
                    reported = string.Join("|", box.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
                    ClickButton(box, "OK");
                    Dispatcher.UIThread.Post(() =>
                    {
                        dialogStayedOpen = dialog.IsVisible;
                        model.Name = "blinky";
                        ClickButton(dialog, "OK");
                    }, DispatcherPriority.Background);
                }, DispatcherPriority.Background);
                ClickButton(dialog, "OK");
            }, DispatcherPriority.Background);

            Assert.Equal("blinky", host.ShowModel(model));
            Assert.Contains("The name is empty", reported);
            Assert.True(dialogStayedOpen);
            Assert.False(host.HasWindows);
        }

        [AvaloniaFact]
        public void AskYesNoRemembersTheAnswerWhenAskedNotToShowAgain()
        {
            var host = CreateHost();
            var remembered = Dravidor.Core.Settings.YesNoAsk.Ask;
            Dispatcher.UIThread.Post(() =>
            {
                var box = host.GetActiveWindow();
                box.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;
                ClickButton(box, "No");
            }, DispatcherPriority.Background);

            Assert.False(host.Messages.AskYesNo(ref remembered, "Rebuild the project?"));
            Assert.Equal(Dravidor.Core.Settings.YesNoAsk.No, remembered);
            // Answered from the remembered choice, with no box shown.
            Assert.False(host.Messages.AskYesNo(ref remembered, "Rebuild the project?"));
            Assert.False(host.HasWindows);
        }
    }
}
