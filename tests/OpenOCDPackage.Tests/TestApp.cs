using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using BSPEngine;

[assembly: AvaloniaTestApplication(typeof(OpenOCDPackage.Tests.TestApp))]

namespace OpenOCDPackage.Tests
{
	public class TestApp : Application
	{
		public override void Initialize() => Styles.Add(new FluentTheme());

		public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
	}

	/// <summary>
	/// The debug settings page's side of the panel.
	/// </summary>
	class TestHost : IBSPConfiguratorHost
	{
		public LoadedBSP.LoadedMCU MCU { get; set; }
		public ProjectDebugContext DebugContext { get; set; }
		public IInteropContext InteropContext { get; set; }
		public void ReportException(System.Exception ex) => throw ex;
	}
}
