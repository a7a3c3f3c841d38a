using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Xunit;

namespace Dravidor.Tests
{
    public class SchedulerTests
    {
        class Job : ActionScheduler.WorkItem
        {
            public Action<Job> Body;
            public readonly List<string> Log = new List<string>();

            public Job(ActionScheduler dispatcher, Action<Job> body) : base(dispatcher) => Body = body;

            protected override void Execute() => Body(this);

            public void Post(Action action) => RunOnMainThread(action);

            protected override void OnFailed(Exception ex)
            {
                base.OnFailed(ex);
                Log.Add("failed: " + ex.Message);
            }
        }

        /// <summary>Runs the UI thread's jobs until the work has ended and its log has the given length (at most 5 s).</summary>
        static void WaitForEnd(Job job, int logLength)
        {
            var end = DateTime.Now.AddSeconds(5);
            do
            {
                Thread.Sleep(10);
                Dispatcher.UIThread.RunJobs();
            }
            while ((job.IsRunning || job.Log.Count < logLength) && DateTime.Now < end);
        }

        [AvaloniaFact]
        public void WorkItemHandsItsResultsToTheUiThreadOnceItHasEnded()
        {
            var ui = new AvaloniaDispatcher();
            var job = new Job(ui, j =>
            {
                j.ReportProgress(new StatusReport("Working...", -1));
                j.Post(() => j.Log.Add($"applied on UI thread: {ui.IsOnUiThread}, running: {j.IsRunning}"));
            });
            job.Start();
            WaitForEnd(job, 1);
            Assert.Equal(new[] { "applied on UI thread: True, running: False" }, job.Log);
            Assert.Equal("Working...", job.StatusMessage.Text);

            var failing = new Job(ui, j => throw new InvalidOperationException("no model"));
            failing.Start();
            WaitForEnd(failing, 1);
            Assert.Equal(new[] { "failed: no model" }, failing.Log);
            Assert.Equal(StatusReportType.Error, failing.StatusMessage.Type);
        }

        [AvaloniaFact]
        public void CancelledWorkItemStopsAndHandsNothingMoreToTheUiThread()
        {
            var cancelled = new ManualResetEventSlim();
            var job = new Job(new AvaloniaDispatcher(), j =>
            {
                j.Post(() => j.Log.Add("applied"));
                // Registered with the flag, the callback runs at once if the cancellation came first.
                j.RegisterCancelCallback(cancelled.Set, true);
                cancelled.Wait();
                throw new OperationCanceledException();
            });
            job.Start();
            job.Cancel();
            WaitForEnd(job, 0);
            Assert.True(job.WasCancelled());
            Assert.Empty(job.Log);
        }

        [AvaloniaFact]
        public void BackgroundTaskHandsItsResultOrErrorToTheCompleterOnTheUiThread()
        {
            var ui = new AvaloniaDispatcher();
            var log = new List<string>();
            var task = ui.RunBackgroundTaskWithInvokedCompleter(c => ui.IsOnUiThread ? "on UI thread" : "in background",
                (c, result, error) => log.Add($"{result}, completed on UI thread: {ui.IsOnUiThread}"));
            var failing = ui.RunBackgroundTaskWithInvokedCompleter<string>(c => throw new InvalidOperationException("no index"), r => log.Add(r), e => log.Add(e.Message));
            var end = DateTime.Now.AddSeconds(5);
            while (log.Count < 2 && DateTime.Now < end)
            {
                Thread.Sleep(10);
                Dispatcher.UIThread.RunJobs();
            }
            Assert.Contains("in background, completed on UI thread: True", log);
            Assert.Contains("no index", log);
            Assert.True(task.IsCompleted && failing.IsCompleted);
            Assert.Equal(StatusReportType.Error, failing.StatusMessage.Type);
        }

        [AvaloniaFact]
        public void ScheduleRunsAtOnceOnTheUiThreadUnlessToldNotToInline()
        {
            var ui = new AvaloniaDispatcher();
            var log = new List<string>();
            ui.Schedule(() => log.Add("queued"), DispatcherPriorityValue.DoNotInline);
            ui.Schedule(() => log.Add("inline"), DispatcherPriorityValue.Normal);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(new[] { "inline", "queued" }, log);
        }

        [Fact]
        public void OnlyTheOutermostAcquisitionOfAnUpdateGuardIsOutermost()
        {
            var guard = new UpdateGuard();
            using (var outer = guard.Acquire())
            using (var inner = guard.Acquire())
                Assert.Equal((true, false), (outer.IsOutermost, inner.IsOutermost));
            Assert.False(guard.IsApplied);
        }
    }
}
