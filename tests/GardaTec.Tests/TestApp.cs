using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GardaTec.Tests.TestApp))]

namespace GardaTec.Tests
{
	public class TestApp : Application
	{
		public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
	}
}
