using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Dialogs.Common;
using Xunit;

namespace Dravidor.Tests
{
    public class WizardAndInputTests
    {
        class Page : MenuEntry2
        {
            readonly Func<string> _check;
            public readonly List<string> Log;

            public Page(string title, List<string> log, Func<string> check = null) : base(new TextBlock { Text = title }, title)
            {
                Log = log;
                _check = check;
                Committing += p => Log.Add("commit " + p.Title);
                Entering += p => Log.Add("enter " + p.Title);
            }

            public override string CheckInputsAndReturnErrorIfAny() => _check?.Invoke();

            public void AskToGoOn() => RaiseNavigationRequested();
        }

        [AvaloniaFact]
        public void WizardWalksThroughTheEnabledPagesAndFinishes()
        {
            var host = DialogTests.CreateHost();
            var log = new List<string>();
            var pages = new[] { new Page("Device", log), new Page("Options", log) { PageEnabled = false }, new Page("Summary", log) };
            var wizard = new MenuBuilder(null, pages, host);
            Assert.Equal("Device", wizard.Title);
            Assert.False(wizard.PrevEnabled);

            wizard.MovePage(true);
            Assert.Same(pages[2], wizard.ActivePage);
            Assert.True(wizard.FinishIsDefault);
            Assert.True(wizard.TryFinish());
            Assert.Equal(new[] { "enter Device", "commit Device", "enter Summary", "commit Summary" }, log);
        }

        [AvaloniaFact]
        public void WizardStaysOnAPageWithAnInputError()
        {
            var host = DialogTests.CreateHost();
            var log = new List<string>();
            var wizard = new MenuBuilder(null, new[] { new Page("Device", log, () => "Select a device"), new Page("Summary", log) }, host);
            Assert.Equal("Select a device", wizard.ErrorMessage);
            Assert.False(wizard.NextEnabled);
            wizard.MovePage(true);
            Assert.Equal("Device", wizard.Title);
            Assert.False(wizard.TryFinish());
        }

        [AvaloniaFact]
        public void WizardGoesOnWhenTheShownPageAsksForIt()
        {
            var log = new List<string>();
            var pages = new[] { new Page("Type", log), new Page("Model", log), new Page("Summary", log) };
            var wizard = new MenuBuilder(null, pages, DialogTests.CreateHost());
            pages[2].AskToGoOn();
            Assert.Same(pages[0], wizard.ActivePage);
            pages[0].AskToGoOn();
            Assert.Same(pages[1], wizard.ActivePage);
            Assert.Contains("commit Type", log);
        }

        [AvaloniaFact]
        public void WizardWindowShowsThePagesAndClosesOnFinish()
        {
            var host = DialogTests.CreateHost();
            var log = new List<string>();
            var window = new WizardWindow(host, null, new Page("Device", log), new Page("Summary", log));
            Dispatcher.UIThread.Post(() =>
            {
                Assert.Equal("Device", window.Title);
                window.Controller.MovePage(true);
                DialogTests.ClickButton(window, "Finish");
            }, DispatcherPriority.Background);
            host.ShowWindowModal(window);
            Assert.True(window.DialogResult);
            Assert.Contains("commit Summary", log);
        }

        [AvaloniaFact]
        public void StringInputDialogReturnsTheTypedTextOrNullWhenCancelled()
        {
            var host = DialogTests.CreateHost();
            Dispatcher.UIThread.Post(() =>
            {
                host.GetActiveWindow().GetVisualDescendants().OfType<TextBox>().Single().Text = "blinky";
                DialogTests.ClickButton(host.GetActiveWindow(), "OK");
            }, DispatcherPriority.Background);
            Assert.Equal("blinky", host.ShowModel(new StringInputDialog.ModelImpl("New project", "Name:", null, "project")));

            DialogTests.ClickWhenShown(host, "Cancel");
            Assert.Null(host.ShowModel(new StringInputDialog.ModelImpl("New project", "Name:", null, "project")));
        }
    }
}
