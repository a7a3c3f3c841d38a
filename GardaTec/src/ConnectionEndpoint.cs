using System;
using System.ComponentModel;
using DravidorDevTools.Terminal.LowLevel;

/// <summary>
/// One place a low-level terminal can connect to (a serial port), as listed by the endpoint
/// selector.
/// </summary>
public interface ConnectionEndpoint : INotifyPropertyChanged
{
	string Name { get; }
	LowLevelTerminalEndpointIcon Icon { get; }
	string Detail1 { get; }
	string Detail2 { get; }
	/// <summary>
	/// Creates the connection when asked, with the endpoint's settings of that moment.
	/// </summary>
	ISessionFactory SessionFactory { get; }
	/// <summary>
	/// True when the other endpoint reaches the same device, so switching to it keeps the link.
	/// </summary>
	bool Matches(ConnectionEndpoint endpoint);
}

/// <summary>
/// The endpoints on offer and the one picked.
/// </summary>
public interface EndpointCollection
{
	ConnectionEndpoint[] Endpoints { get; }
	ConnectionEndpoint SelectedEndpoint { get; set; }
	/// <summary>
	/// The list is refreshed in the background while this is set.
	/// </summary>
	bool EndpointSelectorOpen { get; set; }
}

/// <summary>
/// What a terminal window reads from its endpoint selector: the fixed view options, the settings
/// the user edits, and the events that apply an endpoint or ask for a reconnection.
/// </summary>
public interface IEndpointSelectorView
{
	EndpointSettings ViewOptions { get; }
	IEditableSettings EditableSettings { get; }
	void Refresh();
	/// <summary>
	/// Raised when the settings of the selected endpoint change, so the link is reopened.
	/// </summary>
	event EventHandler EndpointChanged;
	/// <summary>
	/// Raised with an endpoint before it becomes the selected one; a handler refuses it by throwing.
	/// </summary>
	event Action<ConnectionEndpoint> SelectionValidating;
}

/// <summary>
/// Terminal behaviour that the user changes while connected.
/// </summary>
public interface IEditableSettings : INotifyPropertyChanged
{
	bool ClearContentsWhenReconnecting { get; set; }
	bool ReconnectAutomatically { get; set; }
	bool EchoTypedCharacters { get; set; }
	ConnectionSettings2 ConnectionSpecific { get; }
}

public interface ISessionFactory
{
	ConnectionFactory2 Create();
}

/// <summary>
/// An open byte link to a device. Read blocks until data arrives and returns 0 once the link is
/// closed.
/// </summary>
public interface ConnectionFactory2 : IDisposable
{
	string Name { get; }
	void Open();
	int Read(byte[] buffer, int offset, int count);
	void Write(byte[] buffer, int offset, int count);
	/// <summary>
	/// Plays a reset sequence on the modem lines, see DeviceSession.ResetTarget.
	/// </summary>
	void ResetTarget(string sequence);
}

/// <summary>
/// An endpoint that names the tool window instance showing it.
/// </summary>
public interface IEndpointIdentity
{
	string GetInstanceID();
}

public enum LowLevelTerminalEndpointIcon
{
	SerialPort,
}

/// <summary>
/// Where an endpoint was found; endpoints created directly from a port name have none.
/// </summary>
public interface EndpointContext
{
}

/// <summary>
/// How a low-level terminal shows what it receives; fixed for the life of the terminal window.
/// </summary>
public class EndpointSettings
{
	public object OriginalDataStreamSettings { get; set; }
	public bool ShowOriginalDataStream { get; set; }
	public string TimingLabelFormat { get; set; }
	public DeviceTerminalSettings.TerminalColors Colors { get; set; }
	public DeviceTerminalSettings.LineEndingType LineEnding { get; set; }
	public string BackspaceSequence { get; set; }
	public DeviceTerminalSettings.HexTerminalSettings HexTerminalSettings { get; set; }
	public DeviceTerminalSettings.InitialTerminalMode InitialMode { get; set; }
	public bool ConvertLineFeedsToCRLF { get; set; }
	public bool KeepOpenWhenDebuggingIsFinished { get; set; }
	public string ResetSequence { get; set; }
}

/// <summary>
/// The user's terminal preferences, stored with the other preferences.
/// </summary>
public class LowLevelTerminalPreferences
{
	public bool ClearContentsWhenReconnecting { get; set; }
	public bool ReconnectAutomatically { get; set; } = true;
	public bool EchoTypedCharacters { get; set; }
}
