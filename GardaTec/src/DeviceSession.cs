using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

/// <summary>
/// A serial port opened with the settings of its endpoint.
/// </summary>
public class DeviceSession : ConnectionFactory2
{
	readonly string _PortName;
	readonly ConnectionSettings2 _Settings;
	SerialPort _Port;

	public DeviceSession(string portName, ConnectionSettings2 settings)
	{
		_PortName = portName;
		_Settings = settings ?? new ConnectionSettings2 { PortName = portName };
	}

	public string Name => _PortName;

	public void Open()
	{
		_Port = new SerialPort(_PortName, _Settings.BaudRate, _Settings.Parity, _Settings.DataBits, _Settings.StopBits) { Handshake = _Settings.Handshake };
		_Port.Open();
		_Settings.Sessions?.Add(this);
	}

	public int Read(byte[] buffer, int offset, int count)
	{
		try
		{
			return _Port?.BaseStream.Read(buffer, offset, count) ?? 0;
		}
		catch (Exception) when (_Port == null || !_Port.IsOpen)
		{
			return 0;
		}
	}

	public void Write(byte[] buffer, int offset, int count)
	{
		var port = _Port ?? throw new InvalidOperationException(_PortName + " is not open");
		port.BaseStream.Write(buffer, offset, count);
	}

	/// <summary>
	/// The sequence is a list of steps separated by ';': "DTR+" / "DTR-" and "RTS+" / "RTS-" raise or
	/// drop a modem line, and a number waits that many milliseconds. "DTR+;RTS+;100;RTS-" holds the
	/// reset line for 100 ms.
	/// </summary>
	public void ResetTarget(string sequence)
	{
		var port = _Port ?? throw new InvalidOperationException(_PortName + " is not open");
		foreach (var step in sequence.Split(';').Select(s => s.Trim()).Where(s => s != ""))
		{
			if (int.TryParse(step, out var delay))
				Thread.Sleep(delay);
			else if (step.Length == 4 && (step[3] == '+' || step[3] == '-'))
			{
				bool on = step[3] == '+';
				switch (step.Substring(0, 3).ToUpperInvariant())
				{
					case "DTR":
						port.DtrEnable = on;
						break;
					case "RTS":
						port.RtsEnable = on;
						break;
					default:
						throw new FormatException("Unknown line in the reset sequence: " + step);
				}
			}
			else
				throw new FormatException("Invalid step in the reset sequence: " + step);
		}
	}

	public void Dispose()
	{
		var port = _Port;
		_Port = null;
		_Settings.Sessions?.Remove(this);
		port?.Dispose();
	}

	/// <summary>
	/// The serial ports present now, with what the USB layer tells of each.
	/// </summary>
	public static DeviceInfoProvider.DeviceInfo[] EnumerateDevices()
	{
		return SerialPort.GetPortNames().Distinct().Select(DeviceInfoProvider.Describe).ToArray();
	}
}

/// <summary>
/// Tells what a serial port is: its USB product name and hardware IDs, read from sysfs on Linux.
/// Elsewhere only the port name is known.
/// </summary>
public static class DeviceInfoProvider
{
	public struct DeviceInfo
	{
		public string PortName;
		public string UsbProductName;
		/// <summary>
		/// Hardware IDs of the adapter, as "USB\VID_xxxx&amp;PID_xxxx\serial".
		/// </summary>
		public string[] AdapterIDs;
	}

	public static DeviceInfo Describe(string portName)
	{
		var info = new DeviceInfo { PortName = portName };
		var device = Path.Combine("/sys/class/tty", Path.GetFileName(portName), "device");
		if (!Directory.Exists(device))
			return info;
		// The tty's device is a USB interface; the USB device with its descriptors is a parent.
		for (var dir = new DirectoryInfo(Path.GetFullPath(ResolveLink(device))); dir != null; dir = dir.Parent)
		{
			var vid = ReadAttribute(dir, "idVendor");
			if (vid == null)
				continue;
			info.UsbProductName = ReadAttribute(dir, "product");
			info.AdapterIDs = new[] { $@"USB\VID_{vid.ToUpperInvariant()}&PID_{ReadAttribute(dir, "idProduct")?.ToUpperInvariant()}\{ReadAttribute(dir, "serial")}" };
			break;
		}
		return info;
	}

	static string ResolveLink(string path) => new DirectoryInfo(path).ResolveLinkTarget(true)?.FullName ?? path;

	static string ReadAttribute(DirectoryInfo dir, string name)
	{
		var file = Path.Combine(dir.FullName, name);
		return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
	}

	/// <summary>
	/// Returns the serial number that ends a USB hardware ID ("USB\VID_0483&amp;PID_374B\066DFF..."),
	/// or null. nativeSupport tells whether the ID came from a USB adapter.
	/// </summary>
	public static string SerialNumberForUSBDeviceDescription(string[] adapterIDs, out bool nativeSupport)
	{
		foreach (var id in adapterIDs ?? Array.Empty<string>())
		{
			if (id == null || !id.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase))
				continue;
			nativeSupport = true;
			var sn = id.Substring(id.LastIndexOf('\\') + 1);
			// Windows makes up an ID with '&' for adapters that report no serial number.
			return sn.Length == 0 || sn.Contains('&') ? null : sn;
		}
		nativeSupport = false;
		return null;
	}
}

public static class EndpointUtilities
{
	public static string NormalizeNullOrEmptyString(string value) => string.IsNullOrEmpty(value) ? null : value;

	/// <summary>
	/// The port name without its folder: "/dev/ttyUSB0" gives "ttyUSB0", "COM3" stays.
	/// </summary>
	public static string GetFriendlyName(string portName) => Path.GetFileName(portName);

	/// <summary>
	/// The instance path of the terminal window that shows a port; one window per port.
	/// </summary>
	public static string GetSerialPortInstancePath(string portName) => "serial:" + portName;
}
