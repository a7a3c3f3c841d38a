using System;
using DravidorDevTools.FileFormats.TraceFiles;

namespace Dravidor.Core.Tools
{
	/// <summary>
	/// How an event is shown in the timeline: its icon, text, the target's timestamp and the depth
	/// of the stack it happened at. Message, when set, replaces the text.
	/// </summary>
	public struct TraceEventInfo
	{
		public TraceEventIcon Icon;
		public string Text;
		public ulong Timestamp;
		public TraceEventFlags Flags;
		public int Depth;

		public TraceEventInfo(TraceEventIcon icon, string text, ulong timestamp, TraceEventFlags flags)
		{
			Icon = icon;
			Text = text;
			Timestamp = timestamp;
			Flags = flags;
			Depth = 0;
		}

		public string Message
		{
			get => Text;
			set => Text = value;
		}

	}
}
