using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Xml.Serialization;
using Dravidor.Core.Tools;
using Serial = DravidorDevTools.Terminal.LowLevel.DeviceTerminalSettings.ConnectionSettings.Serial;

/// <summary>
/// Line settings of one serial port. The registry keeps one per port and saves them when they
/// change; a session is opened with a copy taken at that moment.
/// </summary>
public class ConnectionSettings2 : NotifyPropertyChangedImpl
{
	int _BaudRate = 115200, _DataBits = 8;
	Parity _Parity;
	StopBits _StopBits = StopBits.One;
	Handshake _Handshake;
	bool _IsEditing;

	public string PortName { get; set; }

	public int BaudRate { get => _BaudRate; set => Set(ref _BaudRate, value); }
	public int DataBits { get => _DataBits; set => Set(ref _DataBits, value); }
	public Parity Parity { get => _Parity; set => Set(ref _Parity, value); }
	public StopBits StopBits { get => _StopBits; set => Set(ref _StopBits, value); }
	public Handshake Handshake { get => _Handshake; set => Set(ref _Handshake, value); }

	/// <summary>
	/// True while the settings drop-down is open; not saved.
	/// </summary>
	[XmlIgnore]
	public bool IsEditing
	{
		get => _IsEditing;
		set { _IsEditing = value; OnPropertyChanged(nameof(IsEditing)); }
	}

	/// <summary>
	/// The sessions of the registry that handed out these settings; a session opened with them
	/// joins it so the registry can close it.
	/// </summary>
	[XmlIgnore]
	public EndpointRegistry.SessionList Sessions { get; set; }

	public event EventHandler SettingsChanged;

	void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
			return;
		field = value;
		OnPropertyChanged(name);
		SettingsChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// A plain copy of the values, without listeners.
	/// </summary>
	public ConnectionSettings2 Snapshot() => new ConnectionSettings2 { PortName = PortName, BaudRate = BaudRate, DataBits = DataBits, Parity = Parity, StopBits = StopBits, Handshake = Handshake };
}

/// <summary>
/// Keeps the line settings of each serial port the user has opened, in an XML file, and the
/// sessions opened with them.
/// </summary>
public class EndpointRegistry
{
	readonly string _FileName;
	readonly Dictionary<string, EndpointHandle> _Handles = new Dictionary<string, EndpointHandle>(StringComparer.OrdinalIgnoreCase);
	public readonly SessionList Sessions = new SessionList();
	/// <summary>The device connections of the low-level terminals that are open.</summary>
	public readonly DravidorDevTools.Terminal.LowLevel.ConnectionFactory Monitor = new DravidorDevTools.Terminal.LowLevel.ConnectionFactory();

	public EndpointRegistry(string fileName)
	{
		_FileName = fileName;
		try
		{
			if (File.Exists(fileName))
				foreach (var saved in ConfigSerializer.Load<ConnectionSettings2[]>(fileName) ?? Array.Empty<ConnectionSettings2>())
					if (saved.PortName != null)
						_Handles[saved.PortName] = new EndpointHandle(this, saved);
		}
		catch (Exception)
		{
			// A damaged file gives the default settings for every port.
		}
	}

	public EndpointHandle GetAccessorForSerialPort(string portName)
	{
		lock (_Handles)
		{
			if (!_Handles.TryGetValue(portName, out var handle))
				_Handles[portName] = handle = new EndpointHandle(this, new ConnectionSettings2 { PortName = portName });
			return handle;
		}
	}

	void Save()
	{
		ConnectionSettings2[] all;
		lock (_Handles)
			all = _Handles.Values.Select(h => h.Snapshot()).ToArray();
		ConfigSerializer.Save(all, _FileName, null);
	}

	/// <summary>
	/// The stored settings of one port; listeners hear of every change.
	/// </summary>
	public class EndpointHandle : ConnectionSettings2, DravidorDevTools.Terminal.LowLevel.ISerialTerminalSettingsModel
	{
		readonly EndpointRegistry _Registry;
		internal EndpointHandle(EndpointRegistry registry, ConnectionSettings2 saved)
		{
			_Registry = registry;
			PortName = saved.PortName;
			BaudRate = saved.BaudRate;
			DataBits = saved.DataBits;
			Parity = saved.Parity;
			StopBits = saved.StopBits;
			Handshake = saved.Handshake;
			SettingsChanged += (s, e) => _Registry.Save();
			PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == nameof(IsEditing))
					EditLineSettings(IsEditing);
			};
		}

		public void Subscribe(EventHandler handler) => SettingsChanged += handler;

		public void Unsubscribe(EventHandler handler) => SettingsChanged -= handler;

		public ConnectionSettings2 GetConnectionSettings()
		{
			var copy = Snapshot();
			copy.Sessions = _Registry.Sessions;
			return copy;
		}

		string _UncommittedBaudRate;

		/// <summary>The baud rate as it is typed in the terminal's bar; CommitBaudRate makes it the port's.</summary>
		public string UncommittedBaudRate
		{
			get => _UncommittedBaudRate ?? BaudRate.ToString();
			set
			{
				_UncommittedBaudRate = value;
				OnPropertyChanged(nameof(UncommittedBaudRate));
			}
		}

		public int[] SuggestedBaudRates => new[] { 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };

		Serial.AdvancedSerialPortSettings _MutableSettings;

		/// <summary>
		/// The line settings as the terminal's settings drop-down edits them: a copy taken when it
		/// opens (IsEditing), made the port's when it closes.
		/// </summary>
		public Serial.AdvancedSerialPortSettings MutableSettings => _MutableSettings;

		void EditLineSettings(bool opened)
		{
			var edited = _MutableSettings;
			_MutableSettings = opened ? new Serial.AdvancedSerialPortSettings { BaudRate = BaudRate, DataBits = DataBits, Parity = (Serial.Parity)Parity, StopBits = (Serial.StopBits)StopBits, FlowControl = (Serial.Handshake)Handshake } : null;
			if (!opened && edited != null)
			{
				BaudRate = edited.BaudRate;
				DataBits = edited.DataBits;
				Parity = (Parity)edited.Parity;
				StopBits = (StopBits)edited.StopBits;
				Handshake = (Handshake)edited.FlowControl;
			}
			OnPropertyChanged(nameof(MutableSettings));
		}

		/// <summary>A typed rate that is no positive number is dropped; the bar then shows the rate in force.</summary>
		public void CommitBaudRate()
		{
			if (int.TryParse(_UncommittedBaudRate, out int rate) && rate > 0)
				BaudRate = rate;
			UncommittedBaudRate = null;
		}
	}

	/// <summary>
	/// The sessions that are open right now.
	/// </summary>
	public class SessionList
	{
		readonly List<ConnectionFactory2> _Sessions = new List<ConnectionFactory2>();

		public void Add(ConnectionFactory2 session)
		{
			lock (_Sessions)
				_Sessions.Add(session);
		}

		public void Remove(ConnectionFactory2 session)
		{
			lock (_Sessions)
				_Sessions.Remove(session);
		}

		public void CloseAll()
		{
			ConnectionFactory2[] all;
			lock (_Sessions)
				all = _Sessions.ToArray();
			foreach (var session in all)
				session.Dispose();
		}
	}
}
