using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BSPEngine;

namespace SeggerEDP
{
	/// <summary>
	/// A device of the J-Link device list, or the project's own device when the list lacks it.
	/// </summary>
	public class DeviceEntry
	{
		public string Name { get; set; }
		public DeviceEntryType Type { get; set; }

		public override string ToString() => Name;
	}

	/// <summary>
	/// What the J-Link settings panel shows and edits: the settings it was given, the J-Link
	/// folder (kept for all projects) and the device list read from that folder.
	/// </summary>
	public class SeggerDebugSettingsEditor : INotifyPropertyChanged
	{
		const string DeviceListFile = "JLinkDevices.xml";

		readonly IBSPConfiguratorHost _Host;
		readonly string _MCUID;
		readonly ISeggerPreferencesStore _Preferences;
		List<string> _KnownDevices = new List<string>();
		List<DeviceEntry> _DeviceEntries = new List<DeviceEntry>();
		DeviceEntry _SelectedDevice;
		CancellationTokenSource _LoadCancellation;
		string _DeviceFilter;
		bool _IsDirectorySelectionDropdownOpen;

		public SeggerDebugSettings Settings { get; }

		/// <summary>
		/// A probe that the IDE found selects itself by its serial number.
		/// </summary>
		public SeggerDebugSettingsEditor(IBSPConfiguratorHost host, SeggerDebugSettings settings, KnownInterfaceInstance stubToSelect, string mcuID, string methodDirectory)
			: this(host, settings, stubToSelect, mcuID, methodDirectory, new SeggerPreferencesStore())
		{
		}

		internal SeggerDebugSettingsEditor(IBSPConfiguratorHost host, SeggerDebugSettings settings, KnownInterfaceInstance stubToSelect, string mcuID, string methodDirectory, ISeggerPreferencesStore preferences)
		{
			_Host = host;
			_MCUID = mcuID;
			_Preferences = preferences;
			Settings = settings;
			if (stubToSelect?.SerialNumber != null)
			{
				Settings.ConnectionMode = ConnectionMode.USBSpecific;
				Settings.USBSerialNumber = stubToSelect.SerialNumber;
			}
			RebuildDeviceEntries();
			StartDeviceListLoad();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

		void SetSetting<T>(ref T field, T value, string name)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return;
			field = value;
			OnPropertyChanged(name);
		}

		#region The J-Link folder and its device list
		static readonly string[] InstallRoots =
		{
			"/opt/SEGGER",
			"/Applications/SEGGER",
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SEGGER"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SEGGER"),
		};

		/// <summary>
		/// The J-Link folders installed in the usual places, newest name first.
		/// </summary>
		public string[] DirectorySuggestions => InstallRoots
			.Where(r => Path.IsPathRooted(r) && Directory.Exists(r))
			.SelectMany(r => Directory.GetDirectories(r, "JLink*"))
			.OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
			.ToArray();

		public string JLinkDirectory
		{
			get => _Preferences.JLinkDirectory ?? DirectorySuggestions.FirstOrDefault();
			set
			{
				_Preferences.JLinkDirectory = value;
				OnPropertyChanged(nameof(JLinkDirectory));
				StartDeviceListLoad();
			}
		}

		public bool IsDirectorySelectionDropdownOpen
		{
			get => _IsDirectorySelectionDropdownOpen;
			set { _IsDirectorySelectionDropdownOpen = value; OnPropertyChanged(nameof(IsDirectorySelectionDropdownOpen)); }
		}

		/// <summary>
		/// Lets the user pick the J-Link folder.
		/// </summary>
		public void Browse(AppHost window)
		{
			var folders = window.WaitForTask(window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Locate the Segger J-Link directory" }));
			var path = folders?.FirstOrDefault()?.TryGetLocalPath();
			if (path != null)
				JLinkDirectory = path;
		}

		public bool ShowLoadProgress => _LoadCancellation != null;

		/// <summary>
		/// Reads the chip names of JLinkDevices.xml in the J-Link folder on a worker thread.
		/// </summary>
		void StartDeviceListLoad()
		{
			CancelDeviceListLoad();
			var file = JLinkDirectory == null ? null : Path.Combine(JLinkDirectory, DeviceListFile);
			if (file == null || !File.Exists(file))
			{
				_KnownDevices = new List<string>();
				RebuildDeviceEntries();
				return;
			}

			var cancellation = _LoadCancellation = new CancellationTokenSource();
			OnPropertyChanged(nameof(ShowLoadProgress));
			Task.Run(() => XDocument.Load(file).Descendants("ChipInfo").Select(c => (string)c.Attribute("Name")).Where(n => n != null).Distinct().ToList(), cancellation.Token)
				.ContinueWith(t => Dispatcher.UIThread.Post(() =>
				{
					if (cancellation.IsCancellationRequested)
						return;
					_LoadCancellation = null;
					OnPropertyChanged(nameof(ShowLoadProgress));
					if (t.IsFaulted)
						_Host.ReportException(t.Exception.InnerException);
					else
						_KnownDevices = t.Result;
					RebuildDeviceEntries();
				}));
		}

		public void CancelDeviceListLoad()
		{
			if (_LoadCancellation == null)
				return;
			_LoadCancellation.Cancel();
			_LoadCancellation = null;
			OnPropertyChanged(nameof(ShowLoadProgress));
		}

		/// <summary>
		/// The list's devices, with the project's MCU as the automatic entry: found by its name
		/// (AutoOK), by the longest listed name it starts with (AutoSubstituted), or not at all
		/// (AutoMissing). A stored device that the list lacks is added as ManualMissing.
		/// </summary>
		void RebuildDeviceEntries()
		{
			var entries = _KnownDevices.Select(n => new DeviceEntry { Name = n, Type = DeviceEntryType.FromList }).ToList();
			DeviceEntry automatic = null;
			if (_MCUID != null)
			{
				var exact = entries.FirstOrDefault(e => string.Equals(e.Name, _MCUID, StringComparison.OrdinalIgnoreCase));
				var similar = entries.Where(e => _MCUID.StartsWith(e.Name, StringComparison.OrdinalIgnoreCase)).OrderByDescending(e => e.Name.Length).FirstOrDefault();
				automatic = exact != null ? new DeviceEntry { Name = exact.Name, Type = DeviceEntryType.AutoOK }
					: similar != null ? new DeviceEntry { Name = similar.Name, Type = DeviceEntryType.AutoSubstituted }
					: new DeviceEntry { Name = _MCUID, Type = DeviceEntryType.AutoMissing };
				entries.Insert(0, automatic);
			}

			if (Settings.DeviceID == null)
				_SelectedDevice = automatic;
			else
			{
				_SelectedDevice = entries.FirstOrDefault(e => e.Type == DeviceEntryType.FromList && string.Equals(e.Name, Settings.DeviceID, StringComparison.OrdinalIgnoreCase));
				if (_SelectedDevice == null)
					entries.Insert(0, _SelectedDevice = new DeviceEntry { Name = Settings.DeviceID, Type = DeviceEntryType.ManualMissing });
			}

			_DeviceEntries = entries;
			OnPropertyChanged(nameof(DeviceEntries));
			OnPropertyChanged(nameof(SelectedDevice));
		}

		public IEnumerable<DeviceEntry> DeviceEntries => _DeviceEntries;

		/// <summary>
		/// Choosing the automatic entry stores no device, so the project's MCU decides.
		/// </summary>
		public DeviceEntry SelectedDevice
		{
			get => _SelectedDevice;
			set
			{
				if (value == null || value == _SelectedDevice)
					return;
				_SelectedDevice = value;
				Settings.DeviceID = value.Type == DeviceEntryType.AutoOK || value.Type == DeviceEntryType.AutoSubstituted || value.Type == DeviceEntryType.AutoMissing ? null : value.Name;
				OnPropertyChanged(nameof(SelectedDevice));
			}
		}

		public string DeviceFilter
		{
			get => _DeviceFilter;
			set { _DeviceFilter = value; OnPropertyChanged(nameof(DeviceFilter)); }
		}

		public void ResetDeviceToDefault()
		{
			Settings.DeviceID = null;
			RebuildDeviceEntries();
		}
		#endregion

		#region Connection
		public ConnectionMode ExplicitConnectionMode
		{
			get => Settings.ConnectionMode;
			set
			{
				SetSetting(ref Settings.ConnectionMode, value, nameof(ExplicitConnectionMode));
				OnPropertyChanged(nameof(ShowSN));
				OnPropertyChanged(nameof(ShowIP));
			}
		}

		public bool ShowSN => Settings.ConnectionMode == ConnectionMode.USBSpecific;
		public bool ShowIP => Settings.ConnectionMode == ConnectionMode.Remote;

		public string USBSerialNumber
		{
			get => Settings.USBSerialNumber;
			set => SetSetting(ref Settings.USBSerialNumber, value, nameof(USBSerialNumber));
		}

		public string RemoteIPAddress
		{
			get => Settings.RemoteIPAddress;
			set => SetSetting(ref Settings.RemoteIPAddress, value, nameof(RemoteIPAddress));
		}

		public string DebugInterface
		{
			get => Settings.DebugInterface;
			set => SetSetting(ref Settings.DebugInterface, value, nameof(DebugInterface));
		}

		public string DebugSpeed
		{
			get => Settings.DebugSpeed;
			set => SetSetting(ref Settings.DebugSpeed, value, nameof(DebugSpeed));
		}
		#endregion

		#region Programming
		public ProgramMode ProgramMode
		{
			get => Settings.ProgramMode;
			set => SetSetting(ref Settings.ProgramMode, value, nameof(ProgramMode));
		}

		public ExternallyProgrammableProjectDebugContext ExternallyProgrammableProjectDebugContext => _Host?.DebugContext as ExternallyProgrammableProjectDebugContext;
		public bool ShowExternalFLASHMode => ExternallyProgrammableProjectDebugContext != null;

		public bool ProgramUsingExternalTool
		{
			get => Settings.ProgramUsingExternalTool;
			set => SetSetting(ref Settings.ProgramUsingExternalTool, value, nameof(ProgramUsingExternalTool));
		}

		public bool ResetBeforeProgramming
		{
			get => Settings.ResetBeforeProgramming;
			set => SetSetting(ref Settings.ResetBeforeProgramming, value, nameof(ResetBeforeProgramming));
		}

		public bool ResetAfterProgramming
		{
			get => Settings.ResetAfterProgramming;
			set => SetSetting(ref Settings.ResetAfterProgramming, value, nameof(ResetAfterProgramming));
		}

		public string CommandLine
		{
			get => Settings.CommandLine;
			set => SetSetting(ref Settings.CommandLine, value ?? "", nameof(CommandLine));
		}

		/// <summary>
		/// One command a line.
		/// </summary>
		public string StartupCommands
		{
			get => string.Join(Environment.NewLine, Settings.StartupCommands ?? Array.Empty<string>());
			set
			{
				Settings.StartupCommands = (value ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l != "").ToArray();
				OnPropertyChanged(nameof(StartupCommands));
			}
		}
		#endregion

		static readonly string[] GDBServerNames = { "JLinkGDBServerCLExe", "JLinkGDBServerCL.exe", "JLinkGDBServer", "JLinkGDBServer.exe" };

		public string ValidateSettings()
		{
			if (Settings.ConnectionMode == ConnectionMode.USBSpecific && string.IsNullOrWhiteSpace(Settings.USBSerialNumber))
				return "Please specify the USB serial number of the J-Link probe.";
			if (Settings.ConnectionMode == ConnectionMode.Remote && string.IsNullOrWhiteSpace(Settings.RemoteIPAddress))
				return "Please specify the IP address of the J-Link probe.";
			if (_SelectedDevice == null)
				return "Please select the debugged device.";
			var dir = JLinkDirectory;
			if (dir == null || !GDBServerNames.Any(n => File.Exists(Path.Combine(dir, n))))
				return $"The J-Link GDB server was not found in {dir ?? "(no directory)"}. Please specify the Segger J-Link directory.";
			return null;
		}
	}
}
