using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravidor.Core;
using Dravidor.Core.Tasks;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.Status;
using Dravidor.GUI.Portable.Dialogs;
using Xunit;

namespace Dravidor.Tests
{
    public class ProgressWindowTests
    {
        class TestTask : IRunningTask
        {
            public TestTask(ProgressModel progress) => Progress = progress;
            public StatusReport StatusMessage => Progress.ReviewMessage;
            public ProgressModel Progress { get; }
            public bool IsCompleted { get; private set; }
            public bool Cancelled { get; private set; }
            public event EventHandler Finished;
            public void Cancel() => Cancelled = true;
            public bool TryWait(int milliseconds) => IsCompleted;

            public void Complete(StatusReport outcome)
            {
                Progress.Finish(outcome);
                IsCompleted = true;
                Finished?.Invoke(this, EventArgs.Empty);
            }
        }

        static (ItemizedProgressWindow window, TestTask task) ShowWindow(string completionText = null)
        {
            var host = DialogTests.CreateHost();
            var model = new ProgressModel("Installing", "Download", "Unpack") { InstallationCompletionText = completionText };
            var task = new TestTask(model);
            var window = new ItemizedProgressWindow(host, task);
            window.Show();
            Dispatcher.UIThread.RunJobs();
            return (window, task);
        }

        [AvaloniaFact]
        public void ProgressWindowShowsTheStagesAndTheColouredLogAndClosesWhenTheTaskEnds()
        {
            var (window, task) = ShowWindow();
            var stage = task.Progress.BeginStage("Download");
            task.Progress.WriteLog("fetching");
            task.Progress.WriteLog("mirror is slow", LineKind.Warning);

            var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray();
            Assert.Contains("Download", texts);
            Assert.Contains("Unpack", texts);

            var control = window.GetVisualDescendants().OfType<ItemizedProgressControl>().Single();
            control.Model.ShowDetails = true;
            Dispatcher.UIThread.RunJobs();

            var log = control.Model.LogDocument;
            Assert.Equal(new[] { "fetching", "mirror is slow", "" }, log.Lines.Select(l => l.Text).ToArray());
            var editor = window.GetVisualDescendants().OfType<AdvancedEditorPresenter>().Single();
            Assert.Same(log, editor.Document);
            Assert.False(editor.IsEditable);
            // The warning line is one span in the warning colour; the normal line has none.
            Assert.Empty(log.GetTokens(log.GetLine(0)));
            var warning = log.GetTokens(log.GetLine(1)).Single();
            Assert.Equal(Colors.Red, control.Model.TokenColors.GetTokenColor(warning.Type.Group));

            task.Progress.EndStage(stage, StageStatus.Succeeded);
            task.Complete(null);
            Dispatcher.UIThread.RunJobs();
            Assert.False(window.IsVisible);
            Assert.False(task.Cancelled);
        }

        [AvaloniaFact]
        public void CancelAsksTheTaskToStopAndTheWindowWaitsForItsEnd()
        {
            var (window, task) = ShowWindow();
            DialogTests.ClickButton(window, "Cancel");
            Assert.True(task.Cancelled);
            Assert.True(window.IsVisible);

            task.Complete(new StatusReport(StatusReportType.Warning, "Cancelled"));
            Dispatcher.UIThread.RunJobs();
            Assert.False(window.IsVisible);
        }

        [AvaloniaFact]
        public void WithCompletionTextTheWindowStaysOpenToShowTheOutcome()
        {
            var (window, task) = ShowWindow("Installed the package");
            task.Complete(null);
            Dispatcher.UIThread.RunJobs();
            Assert.True(window.IsVisible);

            var status = window.GetVisualDescendants().OfType<BasicStatusPresenter>().Single();
            Assert.Equal("Installed the package", status.Status.Text);
            Assert.True(status.IsVisible);
            DialogTests.ClickButton(window, "Close");
            Assert.False(window.IsVisible);
        }

        [AvaloniaFact]
        public void StatusPresenterShowsAnErrorAsTextAndOffersCancelOnlyWhileInProgress()
        {
            var presenter = new BasicStatusPresenter { ShowCancelButtonForStatus = true };
            var window = new Window { Content = presenter };
            window.Show();
            int cancels = 0;
            presenter.CancelClicked += (s, e) => cancels++;

            presenter.Status = new StatusReport("Indexing", 0.5);
            Dispatcher.UIThread.RunJobs();
            var cancel = presenter.GetVisualDescendants().OfType<Button>().Single(b => (string)b.Content == "Cancel");
            Assert.True(cancel.IsVisible);
            cancel.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(1, cancels);

            presenter.Status = new StatusReport(new InvalidOperationException("disk full"));
            Dispatcher.UIThread.RunJobs();
            Assert.False(cancel.IsVisible);
            var error = presenter.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Foreground is ISolidColorBrush b && b.Color == Colors.Red);
            Assert.True(error.IsVisible);
            Assert.Equal("Error: disk full", error.Text);
            Assert.Contains("InvalidOperationException", (string)ToolTip.GetTip(presenter));

            // The compact form shows the error as an icon and a line of text instead.
            presenter.ShowProgressAsIcon = true;
            Dispatcher.UIThread.RunJobs();
            Assert.False(error.IsVisible);
        }
    }
}
