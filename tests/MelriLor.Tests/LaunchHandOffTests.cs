using System;
using System.Diagnostics;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;

namespace MelriLor.Tests;

public class LaunchHandOffTests
{
    [AvaloniaFact]
    public void WhereNoWpfRuntimeLoadsTheHandOffIsReportedAndTheLauncherEndsWithCode1()
    {
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        int? exitCode = null;
        lifetime.Exit += (sender, e) => exitCode = e.ApplicationExitCode;
        var launcher = new LaunchController();

        var run = launcher.Run(AppContext.BaseDirectory, lifetime);
        var timer = Stopwatch.StartNew();
        while (!run.IsCompleted && timer.ElapsedMilliseconds < 10000)
            Dispatcher.UIThread.RunJobs();

        Assert.True(run.IsCompletedSuccessfully);
        Assert.Equal(1, exitCode);
        Assert.Contains("The IDE cannot be loaded: ", launcher.LoadLog.ToString());
    }
}
