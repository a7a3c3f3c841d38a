using System;
using System.Diagnostics;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace MelriLor.Tests;

public class SplashScreenTests
{
    [AvaloniaFact]
    public void StartShowsTheSplashWithItsVersionAndTheStagesTheLauncherRan()
    {
        // The headless session's App runs without a lifetime, so a second App gets the desktop one.
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        var window = lifetime.MainWindow;
        var splash = Assert.IsType<SimpleSplashScreen>(window.Content);
        window.Show();

        var timer = Stopwatch.StartNew();
        while (!splash.Launcher.LoadingStages[0].IsLoaded && timer.ElapsedMilliseconds < 10000)
            Dispatcher.UIThread.RunJobs();

        Assert.Contains(splash.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "version " + BuildInfo.BuildVersion);
        var gears = splash.GetVisualDescendants().OfType<ItemsControl>().Single().GetVisualDescendants().OfType<Path>().Select(p => p.Fill).ToArray();
        Assert.Equal(LaunchController.ProgressStageCount, gears.Length);
        Assert.Same(splash.Foreground, gears[0]);
        Assert.All(gears.Skip(1), fill => Assert.Same(Brushes.Transparent, fill));
        Assert.Contains("No installation job", splash.Launcher.LoadLog.ToString());
        window.Close();
    }
}
