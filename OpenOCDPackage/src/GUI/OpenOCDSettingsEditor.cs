using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BSPEngine;
using OpenOCDPackage.Backend;
using OpenOCDPackage.GUI.Model;

namespace OpenOCDPackage.GUI
{
	/// <summary>
	/// What the OpenOCD settings panel shows and edits: a copy of the settings, the interface and
	/// device selectors over the OpenOCD script folder, and the command line built from them.
	/// </summary>
	public class OpenOCDSettingsEditor : INotifyPropertyChanged
	{
		public interface IBrowseableScriptSelector
		{
			void Browse(AppHost window);
		}

		readonly IBSPConfiguratorHost _Host;
		readonly string _MethodDirectory;
		readonly OpenOCDDebugController _Controller;
		readonly bool _KernelDebugging;
		IRemoteHostingContext _RemoteContext;
		EditableOpenOCDScriptModel _EditableTargetScript;
		bool _IsBinarySelectionDropdownOpen;

		public OpenOCDSettings Settings { get; private set; }
		public ScriptSelector Interface { get; }
		public ScriptSelector Device { get; }

		/// <summary>
		/// Without stored settings, the OpenOCD found first, the probe's interface script and the
		/// device script of the project's MCU are taken.
		/// </summary>
		public OpenOCDSettingsEditor(IBSPConfiguratorHost host, string methodDirectory, OpenOCDSettings settings, KnownInterfaceInstance protocol, OpenOCDDebugController controller, bool kernelDebugging)
		{
			_Host = host;
			_MethodDirectory = methodDirectory;
			_Controller = controller;
			_KernelDebugging = kernelDebugging;
			Settings = settings != null ? Clone(settings) : new OpenOCDSettings { OpenOCDBinaryPath = FindBinaries().FirstOrDefault() };
			if (settings == null && protocol?.InterfaceID != null)
				Settings.InterfaceScript = $"interface/{protocol.InterfaceID}.cfg";

			Interface = new ScriptSelector(this, e => { Settings.InterfaceScript = e.Entry.Path; OnSelectionChanged(); }, ScriptType.Interface);
			Device = new ScriptSelector(this, e => { Settings.TargetScript = e.Entry.Path; LoadTargetScript(); OnSelectionChanged(); }, ScriptType.Target, ScriptType.Board);
			LoadScripts();
			if (settings == null)
			{
				var defaultDevice = FindDefaultDevice();
				if (defaultDevice != null)
					Device.SelectedItem = defaultDevice;
				else
					RebuildCommandLine();
			}
		}

		static OpenOCDSettings Clone(OpenOCDSettings settings)
		{
			var options = new JsonSerializerOptions { IncludeFields = true };
			return JsonSerializer.Deserialize<OpenOCDSettings>(JsonSerializer.Serialize(settings, options), options);
		}

		public OpenOCDSettings BuildSettings() => Clone(Settings);

		public event EventHandler SettingsChanged;
		public event PropertyChangedEventHandler PropertyChanged;

		void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}

		void SetSetting<T>(ref T field, T value, string name, bool rebuildCommandLine = false)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return;
			field = value;
			OnPropertyChanged(name);
			if (rebuildCommandLine)
				RebuildCommandLine();
		}

		public void SetRemoteContext(IRemoteHostingContext context)
		{
			_RemoteContext = context;
			OnPropertyChanged(nameof(BinarySuggestions));
		}

		#region The OpenOCD executable and its scripts
		string PackagedBinary => _MethodDirectory == null ? null : Path.Combine(_MethodDirectory, "bin", OperatingSystem.IsWindows() ? "openocd.exe" : "openocd");

		bool FileExists(string path) => _RemoteContext?.FileExists(path) ?? File.Exists(path);

		/// <summary>
		/// The OpenOCD of the debug method's package, then those on PATH.
		/// </summary>
		IEnumerable<string> FindBinaries()
		{
			var candidates = new List<string> { PackagedBinary };
			foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
				candidates.Add(Path.Combine(dir, OperatingSystem.IsWindows() ? "openocd.exe" : "openocd"));
			return candidates.Where(c => c != null && FileExists(c)).Distinct();
		}

		public string[] BinarySuggestions => FindBinaries().ToArray();

		/// <summary>
		/// Portable mode: the debug method's package has no OpenOCD of its own, so the user picks one.
		/// </summary>
		public bool IsPortableMode => PackagedBinary == null || !File.Exists(PackagedBinary);

		public bool CanRunAsRoot => !OperatingSystem.IsWindows();

		public bool IsBinarySelectionDropdownOpen
		{
			get => _IsBinarySelectionDropdownOpen;
			set { _IsBinarySelectionDropdownOpen = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBinarySelectionDropdownOpen))); }
		}

		public string OpenOCDBinaryPath
		{
			get => Settings.OpenOCDBinaryPath;
			set
			{
				SetSetting(ref Settings.OpenOCDBinaryPath, value, nameof(OpenOCDBinaryPath));
				if (Settings.ScriptDirectory == null)
					LoadScripts();
			}
		}

		public bool RunAsRoot
		{
			get => Settings.RunAsRoot;
			set => SetSetting(ref Settings.RunAsRoot, value, nameof(RunAsRoot));
		}

		/// <summary>
		/// Unless set, the scripts that come with the OpenOCD executable (share/openocd/scripts beside its bin folder).
		/// </summary>
		public string LocalScriptDir
		{
			get
			{
				if (Settings.ScriptDirectory != null)
					return Settings.ScriptDirectory;
				var binDir = Path.GetDirectoryName(Settings.OpenOCDBinaryPath ?? PackagedBinary ?? "");
				return string.IsNullOrEmpty(binDir) ? null : Path.GetFullPath(Path.Combine(binDir, "..", "share", "openocd", "scripts"));
			}
			set
			{
				SetSetting(ref Settings.ScriptDirectory, string.IsNullOrEmpty(value) ? null : value, nameof(LocalScriptDir));
				LoadScripts();
			}
		}

		public string PortableLocationError => Directory.Exists(LocalScriptDir) ? null : $"OpenOCD scripts not found in {LocalScriptDir ?? "(no folder)"}";

		void LoadScripts()
		{
			Interface.Load(LocalScriptDir, _Controller, Settings.InterfaceScript);
			Device.Load(LocalScriptDir, _Controller, Settings.TargetScript);
			LoadTargetScript();
			OnPropertyChanged(nameof(LocalScriptDir));
			OnPropertyChanged(nameof(PortableLocationError));
		}

		void LoadTargetScript()
		{
			var path = Settings.TargetScript == null ? null : Path.Combine(LocalScriptDir ?? "", Settings.TargetScript);
			_EditableTargetScript = new EditableOpenOCDScriptModel(path, Settings.EnabledScriptVariables, v =>
			{
				Settings.EnabledScriptVariables.Remove(v.Name);
				if (v.Value)
					Settings.EnabledScriptVariables.Add(v.Name);
				OnSelectionChanged();
			});
			OnPropertyChanged(nameof(EditableTargetScript));
			foreach (var name in new[] { nameof(ShowInterfaceSelector), nameof(ShowExplicitFrequency), nameof(ShowPrimaryFrequency), nameof(ShowSecondaryFrequency), nameof(AvailableCores), nameof(ShowCoreSelector), nameof(SelectedCoreIndex) })
				OnPropertyChanged(name);
		}

		public EditableOpenOCDScriptModel EditableTargetScript => _EditableTargetScript;

		/// <summary>
		/// A board script that brings its own interface needs none chosen.
		/// </summary>
		public bool ShowInterfaceSelector => !_EditableTargetScript.IncludesInterface;

		/// <summary>
		/// A script that sets the adapter speed itself shows its normal (and, with a second speed
		/// for reset-init, boosted) frequency to override; else an explicit one can be set.
		/// </summary>
		public bool ShowExplicitFrequency => _EditableTargetScript.AdapterSpeedCount == 0;
		public bool ShowPrimaryFrequency => _EditableTargetScript.AdapterSpeedCount > 0;
		public bool ShowSecondaryFrequency => _EditableTargetScript.AdapterSpeedCount > 1;

		public string[] AvailableCores => _EditableTargetScript.Cores.ToArray();
		public bool ShowCoreSelector => _EditableTargetScript.Cores.Count > 1;

		/// <summary>
		/// Of several cores, the one GDB debugs.
		/// </summary>
		public int SelectedCoreIndex
		{
			get => Math.Min(Settings.SelectedCore, Math.Max(0, _EditableTargetScript.Cores.Count - 1));
			set => SetSetting(ref Settings.SelectedCore, Math.Max(0, value), nameof(SelectedCoreIndex), true);
		}

		/// <summary>
		/// The device script named after the start of the MCU's ID, with a trailing 'x' standing
		/// for any characters (stm32f4x for STM32F407VG); the longest such name wins.
		/// </summary>
		ScriptEntry FindDefaultDevice()
		{
			var id = _Host?.MCU?.ExpandedMCU?.ID?.ToLowerInvariant();
			if (id == null)
				return null;
			return Device.OwnEntries
				.Select(e => (Entry: e, Prefix: e.Name.ToLowerInvariant().TrimEnd('x')))
				.Where(e => e.Prefix.Length > 0 && id.StartsWith(e.Prefix))
				.OrderByDescending(e => e.Prefix.Length)
				.Select(e => e.Entry)
				.FirstOrDefault();
		}

		public void ResetToDefaultDevice()
		{
			var device = FindDefaultDevice();
			if (device != null)
				Device.SelectedItem = device;
		}
		#endregion

		#region Settings that build the command line
		public OpenOCDTransport[] AllTransports => Enum.GetValues<OpenOCDTransport>();

		public OpenOCDTransport Transport
		{
			get => Settings.Transport;
			set => SetSetting(ref Settings.Transport, value, nameof(Transport), true);
		}

		public bool ExplicitFrequencyEnabled
		{
			get => Settings.ExplicitFrequencyEnabled;
			set => SetSetting(ref Settings.ExplicitFrequencyEnabled, value, nameof(ExplicitFrequencyEnabled), true);
		}

		public int ExplicitFrequencyValue
		{
			get => Settings.ExplicitFrequency;
			set => SetSetting(ref Settings.ExplicitFrequency, value, nameof(ExplicitFrequencyValue), true);
		}

		public int NormalScriptFrequency
		{
			get => Settings.NormalScriptFrequency;
			set { SetSetting(ref Settings.NormalScriptFrequency, value, nameof(NormalScriptFrequency), true); OnPropertyChanged(nameof(NormalFrequencyIsBold)); }
		}

		public int BoostedScriptFrequency
		{
			get => Settings.BoostedScriptFrequency;
			set { SetSetting(ref Settings.BoostedScriptFrequency, value, nameof(BoostedScriptFrequency), true); OnPropertyChanged(nameof(BoostedFrequencyIsBold)); }
		}

		/// <summary>
		/// A frequency shows in bold when it overrides the script's own.
		/// </summary>
		public bool NormalFrequencyIsBold => Settings.NormalScriptFrequency != 0;
		public bool BoostedFrequencyIsBold => Settings.BoostedScriptFrequency != 0;

		public bool ConnectUnderReset
		{
			get => Settings.ConnectUnderReset;
			set => SetSetting(ref Settings.ConnectUnderReset, value, nameof(ConnectUnderReset), true);
		}

		void OnSelectionChanged()
		{
			SettingsChanged?.Invoke(this, EventArgs.Empty);
			RebuildCommandLine();
		}

		/// <summary>
		/// The interface script (unless the board script brings one), its transport and speed, the
		/// checked script variables, the target script, then the frequencies that override the
		/// script's, connect-under-reset and the debugged core.
		/// </summary>
		void RebuildCommandLine()
		{
			var args = new List<string>();
			if (Settings.InterfaceScript != null && ShowInterfaceSelector)
				args.Add($"-f {Settings.InterfaceScript}");
			args.Add($"-c \"transport select {Settings.Transport.ToString().ToLowerInvariant()}\"");
			if (Settings.ExplicitFrequencyEnabled)
				args.Add($"-c \"{_Controller.AdapterSpeedCommand} {Settings.ExplicitFrequency}\"");
			foreach (var variable in Settings.EnabledScriptVariables)
				args.Add($"-c \"set {variable} 1\"");
			if (Settings.TargetScript != null)
				args.Add($"-f {Settings.TargetScript}");
			if (Settings.NormalScriptFrequency != 0)
				args.Add($"-c \"{_Controller.AdapterSpeedCommand} {Settings.NormalScriptFrequency}\"");
			if (Settings.BoostedScriptFrequency != 0)
				args.Add($"-c \"[target current] configure -event reset-init {{{_Controller.AdapterSpeedCommand} {Settings.BoostedScriptFrequency}}}\"");
			if (Settings.ConnectUnderReset)
				args.Add("-c \"reset_config srst_only srst_nogate connect_assert_srst\"");
			if (ShowCoreSelector)
				args.Add($"-c \"targets {AvailableCores[SelectedCoreIndex]}\"");
			CommandLine = string.Join(" ", args);
		}

		public string CommandLine
		{
			get => Settings.CommandLine;
			set => SetSetting(ref Settings.CommandLine, value ?? "", nameof(CommandLine));
		}
		#endregion

		#region Other settings
		public bool CommandLineReset
		{
			get => Settings.CommandLineReset;
			set => SetSetting(ref Settings.CommandLineReset, value, nameof(CommandLineReset));
		}

		public ProgramMode ProgramMode
		{
			get => Settings.ProgramMode;
			set => SetSetting(ref Settings.ProgramMode, value, nameof(ProgramMode));
		}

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

		public bool EnableVerboseOutput
		{
			get => Settings.EnableVerboseOutput;
			set => SetSetting(ref Settings.EnableVerboseOutput, value, nameof(EnableVerboseOutput));
		}

		public bool AlwaysPassSerialNumber
		{
			get => Settings.AlwaysPassSerialNumber;
			set => SetSetting(ref Settings.AlwaysPassSerialNumber, value, nameof(AlwaysPassSerialNumber));
		}

		/// <summary>
		/// One command a line.
		/// </summary>
		public string StartupCommands
		{
			get => string.Join(Environment.NewLine, Settings.StartupCommands);
			set
			{
				Settings.StartupCommands = (value ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l != "").ToList();
				OnPropertyChanged(nameof(StartupCommands));
			}
		}

		/// <summary>
		/// Kernel debugging attaches to a running system: it neither programs nor resets the device.
		/// </summary>
		public bool ShowNonKernelSettings => !_KernelDebugging;
		public bool ShowResetSettings => !_KernelDebugging;
		public bool ShowCommandLineReset => !_KernelDebugging;

		public ExternallyProgrammableProjectDebugContext ExternallyProgrammableProjectDebugContext => _Host?.DebugContext as ExternallyProgrammableProjectDebugContext;
		public bool ShowExternalFLASHMode => ExternallyProgrammableProjectDebugContext != null;
		#endregion

		/// <summary>
		/// Takes the OpenOCD executable, command line and startup commands from the interop
		/// configuration the settings came from.
		/// </summary>
		public void RebuildFromInterop()
		{
			var hint = Settings.InteropModeHint == InteropSettingsConverter.DefaultInteropConfigurationHint ? null : Settings.InteropModeHint;
			var imported = InteropSettingsConverter.BuildSettingsFromInteropFiles(_Host.InteropContext ?? throw new Exception("This project has no interop files to rebuild the settings from"), hint);
			Settings.InteropModeHint = imported.InteropModeHint;
			Settings.StartupCommands = imported.StartupCommands;
			OpenOCDBinaryPath = imported.OpenOCDBinaryPath;
			CommandLine = imported.CommandLine;
			OnPropertyChanged(nameof(StartupCommands));
		}

		static readonly Regex rgUnsupportedTransport = new Regex(@"doesn't support '(\w+)' transport");

		/// <summary>
		/// When OpenOCD failed because the adapter lacks the selected transport, switches to the other one.
		/// </summary>
		public bool TryFixSettingsFromStubError(IGDBStubInstance stub)
		{
			var m = rgUnsupportedTransport.Match(stub?.OutputText ?? "");
			if (!m.Success || !string.Equals(m.Groups[1].Value, Settings.Transport.ToString(), StringComparison.OrdinalIgnoreCase))
				return false;
			Transport = Settings.Transport == OpenOCDTransport.SWD ? OpenOCDTransport.JTAG : OpenOCDTransport.SWD;
			return true;
		}

		public string ValidateSettings()
		{
			if (string.IsNullOrEmpty(Settings.OpenOCDBinaryPath))
				return "Please specify the OpenOCD executable.";
			if (!FileExists(Settings.OpenOCDBinaryPath))
				return $"The OpenOCD executable was not found: {Settings.OpenOCDBinaryPath}";
			if (string.IsNullOrWhiteSpace(Settings.CommandLine))
				return "The OpenOCD command line is empty. Please select the programmer and the device.";
			return null;
		}
	}
}
