/*
 * Keeps each tool window's dock locations for a normal and a debug perspective and saves or loads
 * them with a config serializer, and runs a terminal endpoint picker that polls the attached
 * serial devices. ToolWindowLocationList stores its records in a dictionary keyed by ToolWindowKey
 * and exposes them as an array for XML serialization; a missing or empty source gives an empty
 * list. EndpointSelector keeps one DeviceEndpoint per port name and refreshes that set on a timer
 * that runs only while the selector is open. When the selection changes, the selected endpoint's
 * registry handle is passed to TerminalSettingsEditor, so the connection-specific settings follow
 * the selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Dravidor.Core.Tools;
using Dravidor.DockingFramework;
using Dravidor.IDE.GUI.Root;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using DravidorDevTools.Terminal.LowLevel;

namespace Dravidor.IDE.GUI.ToolWindows
{
	/// <summary>
	/// One tool window's key, its dock location in each perspective, and its window state.
	/// </summary>
	public struct ToolWindowLocationRecord
	{
		public ToolWindowKey Key;
		public LocationCollection Locations;
		public SimpleToolWindowState State;

		/// <summary>
		/// The key must be valid and at least one of the two perspective locations must be set.
		/// </summary>
		public bool IsValid => Key.IsValid && Locations.IsValid;

		public override string ToString() => $"{Key} [{State}]";

		public struct LocationCollection
		{
			public DockableObjectLocation Normal;
			public DockableObjectLocation Debug;

			/// <summary>
			/// A collection that has only a Debug location still counts as valid.
			/// </summary>
			public bool IsValid => Normal != null || Debug != null;

			/// <summary>
			/// Every perspective other than Debug reads the Normal location.
			/// </summary>
			public DockableObjectLocation GetForPerspective(DockPerspective variant)
			{
				if (variant == DockPerspective.Debug)
					return Debug;
				else
					return Normal;
			}

			/// <summary>
			/// A null location leaves the stored value unchanged. Because this is a struct, the
			/// change reaches only the instance it is called on, so calling it on a copy returned
			/// by a property or dictionary lookup has no lasting effect.
			/// </summary>
			public void ReplaceLocationIfExists(DockPerspective variant, DockableObjectLocation location)
			{
				if (location == null)
					return;
				if (variant == DockPerspective.Debug)
					Debug = location;
				else
					Normal = location;
			}
		}
	}

	public class ToolWindowLocationList : ISaveable
	{
		/// <summary>
		/// This is the serialized view of LocationDictionary. The getter builds a new array on each
		/// call, so editing the returned records does not change the dictionary. Setting null gives
		/// an empty dictionary.
		/// </summary>
		public ToolWindowLocationRecord[] NormalLocations
		{
			get => LocationDictionary.Values.ToArray();
			set => LocationDictionary = value?.ToOverridingDictionary(r => r.Key, null) ?? new Dictionary<ToolWindowKey, ToolWindowLocationRecord>();
		}

		/// <summary>
		/// Records whose State equals the default SimpleToolWindowState are left out.
		/// </summary>
		public ToolWindowLocationRecord[] VisibleToolWindows => NormalLocations.ArrayWhere(r => r.State != default(SimpleToolWindowState));

		/// <summary>
		/// A missing file gives an empty list instead of throwing.
		/// </summary>
		public static ToolWindowLocationList FromFile(string fileName)
		{
			if (!File.Exists(fileName))
				return new ToolWindowLocationList();

			using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				return FromStream(stream);
		}

		/// <summary>
		/// A null or zero-length stream, or a null result from the deserializer, gives an empty
		/// list. Reading Length requires a seekable stream.
		/// </summary>
		public static ToolWindowLocationList FromStream(Stream stream)
		{
			if (stream == null || stream.Length == 0)
				return new ToolWindowLocationList();

			return ConfigSerializer.Deserialize<ToolWindowLocationList>(stream, Array.Empty<Type>()) ?? new ToolWindowLocationList();
		}

		public void SaveToStream(Stream stream)
		{
			ConfigSerializer.Serialize<ToolWindowLocationList>(this, stream, Array.Empty<Type>());
		}

		/// <summary>
		/// Creates the parent directory first. FileMode.Create truncates any existing file.
		/// </summary>
		public void SaveToFile(string fileName)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(fileName));
			using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
				SaveToStream(stream);
		}

		/// <summary>
		/// Holds the runtime data. Because it is excluded from XML, it is saved only through
		/// NormalLocations.
		/// </summary>
		[XmlIgnore]
		public Dictionary<ToolWindowKey, ToolWindowLocationRecord> LocationDictionary = new Dictionary<ToolWindowKey, ToolWindowLocationRecord>();

		public ToolWindowLocationList()
		{
		}
	}
}

/// <summary>
/// Presents a SourceLocation as a debugger location. It has no address.
/// </summary>
class DebuggerSourceLocationAdapter : DebugLocationBase, DisassemblyBlock, AddressInfo
{
	private readonly MainController _controller;
	private readonly SourceLocation _record;

	public DebuggerSourceLocationAdapter(MainController controller, SourceLocation record)
	{
		_controller = controller;
		_record = record;
	}

	/// <summary>
	/// The reported line is Position.Line + 1, so 9 becomes 10, while UpdatePath opens the editor
	/// at the unadjusted value.
	/// </summary>
	public DebuggerSourceLocation Location => new DebuggerSourceLocation(_record.File, _record.Position.Line + 1);
	public ulong? Address => null;
	public string DisplayName => _record.Description;

	/// <summary>
	/// Opens the path it is given, not _record.File, at the record's line.
	/// </summary>
	public void UpdatePath(DocumentPath path)
	{
		_controller.Open(path, _record.Position.Line, -1, null, false);
	}
}

/// <summary>
/// Each flag setter returns early when the value is unchanged. Otherwise it marks the store
/// unsaved, writes through the object MarkUnsaved returns, notifies the store's listeners, and then
/// raises PropertyChanged.
/// </summary>
public class TerminalSettingsEditor : NotifyPropertyChangedImpl, IEditableSettings
{
	readonly PreferenceStore<LowLevelTerminalPreferences> _setting;
	ConnectionSettings2 _connectionSpecific;

	public TerminalSettingsEditor(PreferenceStore<LowLevelTerminalPreferences> setting)
	{
		_setting = setting;
	}

	public bool ClearContentsWhenReconnecting
	{
		get => _setting.Value.ClearContentsWhenReconnecting;
		set
		{
			if (_setting.Value.ClearContentsWhenReconnecting == value)
				return;
			_setting.MarkUnsaved().ClearContentsWhenReconnecting = value;
			_setting.NotifyValueChanged();
			OnPropertyChanged(nameof(ClearContentsWhenReconnecting));
		}
	}

	public bool ReconnectAutomatically
	{
		get => _setting.Value.ReconnectAutomatically;
		set
		{
			if (_setting.Value.ReconnectAutomatically == value)
				return;
			_setting.MarkUnsaved().ReconnectAutomatically = value;
			_setting.NotifyValueChanged();
			OnPropertyChanged(nameof(ReconnectAutomatically));
		}
	}

	public bool EchoTypedCharacters
	{
		get => _setting.Value.EchoTypedCharacters;
		set
		{
			if (_setting.Value.EchoTypedCharacters == value)
				return;
			_setting.MarkUnsaved().EchoTypedCharacters = value;
			_setting.NotifyValueChanged();
			OnPropertyChanged(nameof(EchoTypedCharacters));
		}
	}

	/// <summary>
	/// EndpointSelector assigns this on every selection change. It raises PropertyChanged even when
	/// the value is the same.
	/// </summary>
	public ConnectionSettings2 ConnectionSpecific
	{
		get => _connectionSpecific;
		set
		{
			_connectionSpecific = value;
			OnPropertyChanged(nameof(ConnectionSpecific));
		}
	}
}

public class EndpointSelector : NotifyPropertyChangedImpl, IEndpointSelectorView, EndpointCollection
{
	private readonly MainController _controller;
	private readonly TerminalSettingsEditor _editableSettings;
	readonly PollingTimer _endpointUpdateTimer;
	private readonly PreferenceStore<LowLevelTerminalPreferences> _setting;
	private readonly EndpointRegistry _endpointSource;
	private readonly EndpointSettings _viewOptions;
	private ConnectionEndpoint[] _endpoints;
	private ConnectionEndpoint _selectedEndpoint;
	bool _isEndpointSelectorOpen;
	EndpointRegistry.EndpointHandle _selectedEndpointConnectionListener;

	public EndpointSelector(MainController controller, TerminalSettingsEditor editableSettings, string transportIdToOpen = null)
	{
		// Enabled and disabled only through EndpointSelectorOpen, so polling happens only while
		// the selector is open.
		_endpointUpdateTimer = new PollingTimer(500, RefreshEndpoints, false, null, null);
		_setting = ((PreferenceProvider)controller.core.PreferencesFile).GetPreferences<LowLevelTerminalPreferences>();
		_endpointSource = controller.core.terminalStore;

		var newDefaults = new DeviceTerminalSettings();

		// Display options start from a new DeviceTerminalSettings's defaults, plus a fixed
		// timestamp format.
		_viewOptions = new EndpointSettings()
		{
			OriginalDataStreamSettings = null,
			TimingLabelFormat = "HH:mm:ss",
			ShowOriginalDataStream = true,
			Colors = newDefaults.Colors,
			LineEnding = newDefaults.LineEnding,
			BackspaceSequence = newDefaults.BackspaceSequence,
			HexTerminalSettings = newDefaults.HexSettings,
			InitialMode = newDefaults.DisplayMode,
			ConvertLineFeedsToCRLF = newDefaults.TreatLFAsCRLF,
		};

		_controller = controller;
		_editableSettings = editableSettings;
		// A null or empty ID leaves nothing selected. Otherwise the endpoint is preselected
		// through the setter; SelectionValidating can have no subscribers yet at this point, so
		// the selection cannot be vetoed. This endpoint is not added to _serialEndpoints.
		string transportIDToOpen = EndpointUtilities.NormalizeNullOrEmptyString(transportIdToOpen);
		if (transportIDToOpen != null)
			SelectedEndpoint = new DeviceEndpoint(null, transportIDToOpen, _endpointSource);
	}

	/// <summary>
	/// Port names are compared ignoring case, so the same name in different case maps to one
	/// endpoint.
	/// </summary>
	readonly Dictionary<string, DeviceEndpoint> _serialEndpoints = new Dictionary<string, DeviceEndpoint>(StringComparer.OrdinalIgnoreCase);

	public EndpointSettings ViewOptions => _viewOptions;
	public IEditableSettings EditableSettings => _editableSettings;

	public ConnectionEndpoint[] Endpoints
	{
		get => _endpoints;
		private set => _endpoints = value;
	}

	public ConnectionEndpoint SelectedEndpoint
	{
		get => _selectedEndpoint;
		set
		{
			// An exception from any SelectionValidating handler silently vetoes the change, and
			// the previous selection stays.
			try
			{
				SelectionValidating?.Invoke(value);
			}
			catch
			{
				return;
			}

			// Unsubscribes from the old handle first, so settings changes on the old endpoint stop
			// raising EndpointChanged.
			if (_selectedEndpointConnectionListener != null)
				_selectedEndpointConnectionListener.Unsubscribe(HandleConnectionSettingsUpdated);

			_selectedEndpoint = value;
			OnPropertyChanged(nameof(SelectedEndpoint));
			// Selecting an endpoint closes the selector, which also stops polling.
			EndpointSelectorOpen = false;

			// Only a DeviceEndpoint supplies a handle. Any other type, or null, clears
			// ConnectionSpecific.
			_selectedEndpointConnectionListener = (value as DeviceEndpoint)?.GetHandle();
			if (_selectedEndpointConnectionListener != null)
				_selectedEndpointConnectionListener.Subscribe(HandleConnectionSettingsUpdated);

			_editableSettings.ConnectionSpecific = _selectedEndpointConnectionListener;
		}
	}

	private void HandleConnectionSettingsUpdated(object sender, EventArgs e)
	{
		EndpointChanged?.Invoke(this, e);
	}

	public bool EndpointSelectorOpen
	{
		get => _isEndpointSelectorOpen;
		set
		{
			// Setting the same value again does nothing, which avoids toggling the timer and
			// refreshing twice.
			if (value == _isEndpointSelectorOpen)
				return;

			_isEndpointSelectorOpen = value;
			_endpointUpdateTimer.IsEnabled = value;
			// Opening refreshes at once instead of waiting for the first timer tick.
			if (value)
				UpdateEndpoints();
			OnPropertyChanged(nameof(EndpointSelectorOpen));
		}
	}

	public event EventHandler EndpointChanged;
	public event Action<ConnectionEndpoint> SelectionValidating;

	public void Refresh()
	{
		UpdateEndpoints();
	}

	/// <summary>
	/// Does a mark-and-sweep over the known ports. Every endpoint is marked, endpoints for ports
	/// that are still present are unmarked, and the ones still marked are dealt with afterwards.
	/// </summary>
	private void UpdateEndpoints()
	{
		try
		{
			var devices = DeviceSession.EnumerateDevices();
			bool anyChanged = false;
			foreach (var ep in _serialEndpoints.Values)
				ep.IsMarked = true;
			foreach (var device in devices)
			{
				if (!_serialEndpoints.TryGetValue(device.PortName, out var ep))
				{
					ep = new DeviceEndpoint(null, device.PortName, _endpointSource);
					_serialEndpoints[device.PortName] = ep;
					anyChanged = true;
				}
				// Existing endpoints also get fresh device details on every pass.
				ep.UpdateInfo(true, device);
				ep.IsMarked = false;
			}

			// ToList takes a snapshot so entries can be removed from the dictionary during the
			// loop.
			foreach (var kv in _serialEndpoints.ToList())
				if (kv.Value.IsMarked)
				{
					// A selected port that disappears is kept, with its details cleared. An
					// unselected port that disappears is removed, and the list is republished.
					if (kv.Value == SelectedEndpoint)
						kv.Value.UpdateInfo(false, default(DeviceInfoProvider.DeviceInfo));
					else
					{
						_serialEndpoints.Remove(kv.Key);
						anyChanged = true;
					}
				}

			// Endpoints is rebuilt only when a port is added or removed, and stays null until that
			// first happens. Detail changes reach the UI through each endpoint's own
			// PropertyChanged.
			if (anyChanged)
				UpdateEndpointsInUI();
		}
		catch (Exception)
		{
			//Not worth reporting, it's just a background refresher
		}
	}

	private void UpdateEndpointsInUI()
	{
		var result = new List<ConnectionEndpoint>();
		result.AddRange(_serialEndpoints.Values.ToArray());
		Endpoints = result.ToArray();
		OnPropertyChanged(nameof(Endpoints));
	}

	private void RefreshEndpoints(object sender, EventArgs e)
	{
		UpdateEndpoints();
	}

	/// <summary>
	/// Detail setters raise PropertyChanged only on a real change. Every DeviceEndpoint built here
	/// gets a null context.
	/// </summary>
	private abstract class EndpointBase : NotifyPropertyChangedImpl, ConnectionEndpoint
	{
		protected readonly EndpointContext context;
		private string _detail1;
		private string _detail2;

		public abstract string Name { get; }

		public abstract LowLevelTerminalEndpointIcon Icon { get; }

		public abstract ISessionFactory SessionFactory { get; }

		public abstract bool Matches(ConnectionEndpoint endpoint);

		public EndpointBase(EndpointContext context)
		{
			this.context = context;
		}

		public virtual string Detail1
		{
			get => _detail1;
			protected set
			{
				if (_detail1 == value)
					return;
				_detail1 = value;
				OnPropertyChanged(nameof(Detail1));
			}
		}

		public virtual string Detail2
		{
			get => _detail2;
			protected set
			{
				if (_detail2 == value)
					return;
				_detail2 = value;
				OnPropertyChanged(nameof(Detail2));
			}
		}

		/// <summary>
		/// Does nothing by default.
		/// </summary>
		public virtual void UpdateInfo(bool open, DeviceInfoProvider.DeviceInfo deviceParameters)
		{
		}
	}

	/// <summary>
	/// The connection is not built until Create is called, and each call runs the delegate again.
	/// </summary>
	private class DeferredSessionFactory : ISessionFactory
	{
		private readonly Func<ConnectionFactory2> _makeEndpoint;

		public DeferredSessionFactory(Func<ConnectionFactory2> makeEndpoint)
		{
			_makeEndpoint = makeEndpoint;
		}

		public ConnectionFactory2 Create()
		{
			return _makeEndpoint();
		}
	}

	private class DeviceEndpoint : EndpointBase, IEndpointIdentity, ConnectionEndpoint
	{
		private readonly string _portName;
		private readonly EndpointRegistry _registry;
		private EndpointRegistry.EndpointHandle _accessor;

		public bool IsMarked { get; set; }

		public DeviceEndpoint(EndpointContext context, string transportIDToOpen, EndpointRegistry registry) : base(context)
		{
			_portName = transportIDToOpen;
			_registry = registry;
		}

		/// <summary>
		/// The registry handle is looked up on first use and cached for this endpoint.
		/// </summary>
		public EndpointRegistry.EndpointHandle GetHandle()
		{
			return _accessor ?? (_accessor = _registry.GetAccessorForSerialPort(_portName));
		}

		public override string Name => _portName;

		public override LowLevelTerminalEndpointIcon Icon => LowLevelTerminalEndpointIcon.SerialPort;

		public override ISessionFactory SessionFactory
		{
			get
			{
				var handle = GetHandle();
				// The handle is taken when the factory is requested, but the connection settings
				// are read at each Create, so edits made in between are used.
				return new DeferredSessionFactory(() => new DeviceSession(_portName, handle.GetConnectionSettings()));
			}
		}

		public string FriendlyName => EndpointUtilities.GetFriendlyName(_portName);

		public string GetInstanceID() => EndpointUtilities.GetSerialPortInstancePath(_portName);

		public override bool Matches(ConnectionEndpoint endpoint)
		{
			// Matching ignores case, the same rule the port dictionary uses.
			return endpoint is DeviceEndpoint ep && string.Equals(ep._portName, _portName, StringComparison.OrdinalIgnoreCase);
		}

		public override void UpdateInfo(bool open, DeviceInfoProvider.DeviceInfo deviceParameters)
		{
			if (!open)
			{
				Detail1 = null;
				Detail2 = null;
				return;
			}

			// The product name gets a leading space and parentheses, for example " (Widget)".
			if (deviceParameters.UsbProductName.IsNonTrivial())
				Detail1 = " (" + deviceParameters.UsbProductName + ")";
			else
				Detail1 = null;
			// Detail2 is set only when a serial number is found; otherwise it keeps its previous
			// value.
			if (deviceParameters.AdapterIDs != null)
			{
				var sn = DeviceInfoProvider.SerialNumberForUSBDeviceDescription(deviceParameters.AdapterIDs, out var nativeSupport);
				if (!string.IsNullOrEmpty(sn))
					Detail2 = "USB S/N: " + sn;
			}
		}
	}
}
