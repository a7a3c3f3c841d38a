using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// Some tests point the user's profile (HOME) elsewhere, which holds for the whole process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public class TestApp : Application
{
	public override void Initialize() => Styles.Add(new FluentTheme());

	public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
