using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SeggerEDP
{
	/// <summary>
	/// A client of the GDB remote serial protocol over TCP, talking to a GDB stub on this machine
	/// beside the debugger's own connection.
	/// </summary>
	public class BasicGDBClient : IDisposable
	{
		readonly int _Port;
		internal readonly object _CommandLock = new object();

		public TcpClient Socket { get; private set; }
		public bool HasSocket => Socket != null;

		public BasicGDBClient(int port)
		{
			_Port = port;
		}

		/// <summary>
		/// Connects and turns acknowledgments off, so that replies come without '+' before them.
		/// </summary>
		public void Start()
		{
			Socket = new TcpClient();
			Socket.Connect(IPAddress.Loopback, _Port);
			lock (_CommandLock)
			{
				SendPacket("QStartNoAckMode");
				ReadAck();
				var reply = ReadPacket();
				if (reply == "OK")
					_NoAck = true;
				else
					SendAck();
			}
		}

		bool _NoAck;

		/// <summary>
		/// Sends one packet and returns the payload of the reply. A monitor command is sent as
		/// qRcmd and returns the text the stub printed. With checkForErrors, an "Exx" reply throws.
		/// </summary>
		public string ExecuteCommand(string command, bool asMonitorCommand, bool checkForErrors)
		{
			if (!HasSocket)
				throw new InvalidOperationException("Not connected to the GDB stub");

			lock (_CommandLock)
			{
				if (asMonitorCommand)
					command = "qRcmd," + ToHex(Encoding.ASCII.GetBytes(command));
				SendPacket(command);
				ReadAck();
				var output = new StringBuilder();
				for (; ; )
				{
					var reply = ReadPacket();
					SendAck();
					if (asMonitorCommand && reply.StartsWith("O") && reply != "OK")
					{
						output.Append(Encoding.ASCII.GetString(FromHex(reply.Substring(1))));
						continue;
					}

					if (checkForErrors && reply.Length == 3 && reply[0] == 'E' && Uri.IsHexDigit(reply[1]) && Uri.IsHexDigit(reply[2]))
						throw new Exception($"{command} failed with error {reply}");
					return asMonitorCommand ? output.ToString() : reply;
				}
			}
		}

		void SendPacket(string payload)
		{
			byte checksum = 0;
			foreach (var ch in Encoding.ASCII.GetBytes(payload))
				checksum += ch;
			var data = Encoding.ASCII.GetBytes($"${payload}#{checksum:x2}");
			Socket.GetStream().Write(data, 0, data.Length);
		}

		void SendAck()
		{
			if (!_NoAck)
				Socket.GetStream().WriteByte((byte)'+');
		}

		void ReadAck()
		{
			if (_NoAck)
				return;
			int ch = Socket.GetStream().ReadByte();
			if (ch != '+')
				throw new Exception("The GDB stub did not acknowledge the packet");
		}

		/// <summary>
		/// Reads one "$payload#xx" packet byte by byte, so that nothing after it is buffered away
		/// from callers that read the stream themselves.
		/// </summary>
		string ReadPacket()
		{
			var stream = Socket.GetStream();
			int ch;
			while ((ch = stream.ReadByte()) != '$')
			{
				if (ch < 0)
					throw new EndOfStreamException("The GDB stub closed the connection");
			}

			var payload = new MemoryStream();
			byte checksum = 0;
			while ((ch = stream.ReadByte()) != '#')
			{
				if (ch < 0)
					throw new EndOfStreamException("The GDB stub closed the connection");
				checksum += (byte)ch;
				if (ch == '}')
				{
					int escaped = stream.ReadByte();
					checksum += (byte)escaped;
					payload.WriteByte((byte)(escaped ^ 0x20));
				}
				else
					payload.WriteByte((byte)ch);
			}

			var received = new byte[2];
			if (stream.ReadExact(received, 2) != 2 || Convert.ToByte(Encoding.ASCII.GetString(received), 16) != checksum)
				throw new Exception("Invalid checksum in a reply from the GDB stub");
			return Encoding.ASCII.GetString(payload.ToArray());
		}

		static string ToHex(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();

		static byte[] FromHex(string hex) => Convert.FromHexString(hex);

		public void Dispose()
		{
			Socket?.Dispose();
			Socket = null;
		}
	}

	static class StreamExtensions
	{
		/// <summary>
		/// Reads until count bytes have come or the stream ends; returns how many came.
		/// </summary>
		public static int ReadExact(this Stream stream, byte[] buffer, int count)
		{
			int done = 0;
			while (done < count)
			{
				int len = stream.Read(buffer, done, count - done);
				if (len <= 0)
					break;
				done += len;
			}
			return done;
		}
	}
}
