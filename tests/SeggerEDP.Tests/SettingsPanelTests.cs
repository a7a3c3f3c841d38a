using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BSPEngine;
using Xunit;

namespace SeggerEDP.Tests
{
	public class SettingsPanelTests
	{
		static (ICustomDebugMethodConfigurator, Window) ShowPanel(string mcu)
		{
			var host = new TestHost { MCU = new LoadedBSP.LoadedMCU { ExpandedMCU = new MCU { ID = mcu } } };
			var panel = new SeggerDebugController().CreateConfigurator(new LoadedBSP.LoadedDebugMethod { Directory = "/nonexistent" }, host);
			var window = new Window { Content = panel.Control };
			window.Show();
			return (panel, window);
		}

		[AvaloniaFact]
		public void StoredSettingsAreShownAndReadBackUntilEdited()
		{
			var settings = new SeggerDebugSettings { ConnectionMode = ConnectionMode.USBSpecific, USBSerialNumber = "123456", DeviceID = "STM32F407VG", DebugSpeed = "4000" };
			var (panel, window) = ShowPanel("STM32F407VG");
			panel.SetConfiguration(settings, null);

			var serial = window.GetVisualDescendants().OfType<TextBox>().Single(b => b.Text == "123456");
			var readBack = (SeggerDebugSettings)panel.Configuration;
			Assert.Equal((ConnectionMode.USBSpecific, "123456", "STM32F407VG", "4000", false), (readBack.ConnectionMode, readBack.USBSerialNumber, readBack.DeviceID, readBack.DebugSpeed, readBack.ResetAfterProgramming));

			serial.Text = "654321";
			Assert.Equal("654321", ((SeggerDebugSettings)panel.Configuration).USBSerialNumber);
		}

		[AvaloniaFact]
		public void NewSettingsForAnNRFDeviceResetAfterProgramming()
		{
			var (panel, _) = ShowPanel("nRF52840_xxAA");
			panel.SetConfiguration(null, null);
			Assert.True(((SeggerDebugSettings)panel.Configuration).ResetAfterProgramming);

			panel.SetConfiguration(new SeggerDebugSettings(), null);
			Assert.False(((SeggerDebugSettings)panel.Configuration).ResetAfterProgramming);
		}

		[AvaloniaFact]
		public void RemoteConnectionWithoutAddressIsRejected()
		{
			var (panel, _) = ShowPanel("STM32F407VG");
			panel.SetConfiguration(new SeggerDebugSettings { ConnectionMode = ConnectionMode.Remote }, null);
			Assert.Equal("Please specify the IP address of the J-Link probe.", panel.ValidateSettings());
		}
	}
}
