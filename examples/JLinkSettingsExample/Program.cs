// The IDE's debug settings page for the J-Link debug method, reduced to the host's part: it
// creates the panel for the debug method, sets a configuration, lets it be edited in a window and,
// on OK, prints ValidateSettings() and the Configuration read back, stored as the page stores it.
//   dotnet run --project examples/JLinkSettingsExample -- [MCU-ID [J-Link serial number]]
// Without a serial number the panel starts from new settings (an nRF MCU then resets after programming).
using System;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Themes.Fluent;
using BSPEngine;
using SeggerEDP;

class ExampleHost : IBSPConfiguratorHost
{
	public LoadedBSP.LoadedMCU MCU { get; set; }
	public ProjectDebugContext DebugContext => null;
	public IInteropContext InteropContext => null;
	public void ReportException(Exception ex) => Console.Error.WriteLine(ex);
}

class ExampleApp : Application
{
	public override void Initialize() => Styles.Add(new FluentTheme());

	public override void OnFrameworkInitializationCompleted()
	{
		var desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime;
		var args = desktop.Args;
		var host = new ExampleHost { MCU = new LoadedBSP.LoadedMCU { ExpandedMCU = new MCU { ID = args.Length > 0 ? args[0] : "nRF52840_xxAA" } } };
		var appHost = new AppHost("J-Link settings example", typeof(ExampleApp).Assembly, null);

		var panel = new SeggerDebugController().CreateConfigurator(new LoadedBSP.LoadedDebugMethod { Directory = AppContext.BaseDirectory }, host);
		panel.SetConfiguration(args.Length > 1 ? new SeggerDebugSettings { ConnectionMode = ConnectionMode.USBSpecific, USBSerialNumber = args[1] } : null, null);

		var status = new TextBlock { Margin = new Thickness(5), Text = panel.ValidateSettings() ?? "Settings are valid" };
		panel.SettingsChanged += (s, e) => status.Text = panel.ValidateSettings() ?? "Settings are valid";
		var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(5) };
		var bottom = new DockPanel { Children = { ok, status } };
		DockPanel.SetDock(ok, Dock.Right);
		DockPanel.SetDock(bottom, Dock.Bottom);
		var window = new Window { Title = "J-Link settings", Width = 800, Height = 600, Content = new DockPanel { Children = { bottom, (Control)panel.Control } } };
		appHost.RegisterHost(window);

		ok.Click += (s, e) =>
		{
			Console.WriteLine("ValidateSettings: " + (panel.ValidateSettings() ?? "(valid)"));
			new XmlSerializer(panel.TypeProvider.SettingsObjectTypes[0]).Serialize(Console.Out, panel.Configuration);
			Console.WriteLine();
			window.Close();
		};
		desktop.MainWindow = window;
		base.OnFrameworkInitializationCompleted();
	}

	[STAThread]
	static void Main(string[] args) => AppBuilder.Configure<ExampleApp>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
