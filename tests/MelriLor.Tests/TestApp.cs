using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MelriLor.Tests.TestApp))]
// The command tests change HOME and the console of this process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelriLor.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
