using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BSPEngine;
using Xunit;

namespace OpenOCDPackage.Tests
{
	public class SettingsPanelTests
	{
		static string MakeScripts()
		{
			var dir = Directory.CreateTempSubdirectory().FullName;
			Directory.CreateDirectory(Path.Combine(dir, "interface"));
			Directory.CreateDirectory(Path.Combine(dir, "target"));
			File.WriteAllText(Path.Combine(dir, "interface", "stlink.cfg"), "adapter driver hla\n");
			File.WriteAllText(Path.Combine(dir, "target", "stm32f4x.cfg"), "# https://example.org/stm32f4\n# Use both FLASH banks\nif { [info exists DUAL_BANK] } {\n}\n");
			File.WriteAllText(Path.Combine(dir, "openocd"), "");
			return dir;
		}

		static string Json(object o) => JsonSerializer.Serialize(o, new JsonSerializerOptions { IncludeFields = true });

		static (ICustomDebugMethodConfigurator, Window) ShowPanel(string mcu)
		{
			var host = new TestHost { MCU = new LoadedBSP.LoadedMCU { ExpandedMCU = new MCU { ID = mcu } } };
			var panel = new OpenOCDDebugController().CreateConfigurator(new LoadedBSP.LoadedDebugMethod { Directory = "/nonexistent" }, host);
			var window = new Window { Content = panel.Control };
			window.Show();
			return (panel, window);
		}

		[AvaloniaFact]
		public void StoredSettingsAreShownAndReadBackUntilEdited()
		{
			var dir = MakeScripts();
			var settings = new OpenOCDSettings { OpenOCDBinaryPath = Path.Combine(dir, "openocd"), ScriptDirectory = dir, InterfaceScript = "interface/stlink.cfg", TargetScript = "target/stm32f4x.cfg", CommandLine = "-f interface/stlink.cfg -f target/stm32f4x.cfg" };
			var (panel, window) = ShowPanel("STM32F407VG");
			panel.SetConfiguration(settings, null);

			window.GetVisualDescendants().OfType<Expander>().Single().IsExpanded = true;
			window.UpdateLayout();
			Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), b => b.Text == settings.CommandLine);
			Assert.Equal(Json(settings), Json(panel.Configuration));
			Assert.Null(panel.ValidateSettings());

			var dualBank = window.GetVisualDescendants().OfType<CheckBox>().Single(c => (c.Content as TextBlock)?.Text == "Use both FLASH banks");
			dualBank.IsChecked = true;
			var edited = (OpenOCDSettings)panel.Configuration;
			Assert.Equal("-f interface/stlink.cfg -c \"transport select swd\" -c \"set DUAL_BANK 1\" -f target/stm32f4x.cfg", edited.CommandLine);
			Assert.Equal(new[] { "DUAL_BANK" }, edited.EnabledScriptVariables);
		}

		[AvaloniaFact]
		public void AMissingExecutableIsRejected()
		{
			var dir = MakeScripts();
			var (panel, _) = ShowPanel("STM32F407VG");
			panel.SetConfiguration(new OpenOCDSettings { OpenOCDBinaryPath = Path.Combine(dir, "missing"), ScriptDirectory = dir, InterfaceScript = "interface/stlink.cfg" }, null);
			Assert.Equal($"The OpenOCD executable was not found: {dir}/missing", panel.ValidateSettings());
		}
	}
}
