/*
 * Reasons the raw terminal can be activated: a debug session starting, marked SeparatorBefore for
 * its popup entry, and reconnecting after FLASH programming.
 */
using System.Net.Sockets;
using System.Windows;
using System.Xml.Serialization;
using Dravidor.Core.Settings;
using DravidorDevTools.GUI;

namespace GardaTec.Terminal.LowLevel
{
	[ActivationDescription("Raw Terminal", ActivationReasonFlags.None)]
	public enum RawTerminalActivationReason
	{
		[DebugSessionStartingPopup(ActivationReasonFlags.SeparatorBefore)]
		SessionStarting,
		[ActivationDescription("Reconnect after FLASH programming", ActivationReasonFlags.None)]
		AutoReconnect
	}

}
