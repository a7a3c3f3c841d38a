// Stand-in for the J-Link GDB server (a device's server, driving a J-Link probe): a small GDB
// remote protocol server on loopback that answers the packets CodeVROOM's J-Link tracer sends
// (QStartNoAckMode, qSeggerSTRACE:config/caps/start/read/stop and the binary GetInstStats) from an
// instruction trace it holds, instead of from a probe. Other packets get the empty "unsupported" reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace JLinkGDBServerStub
{
	/// <summary>
	/// One fetched instruction of the trace: its address and whether it was executed or skipped
	/// (a conditional instruction whose condition failed).
	/// </summary>
	public struct TracedInstruction
	{
		public uint Address;
		public bool Executed;

		public TracedInstruction(uint address, bool executed)
		{
			Address = address;
			Executed = executed;
		}

		/// <summary>
		/// Reads lines such as "08000100" or "08000104 skip"; '#' starts a comment.
		/// </summary>
		public static List<TracedInstruction> Parse(IEnumerable<string> lines)
		{
			var result = new List<TracedInstruction>();
			foreach (var rawLine in lines)
			{
				var parts = rawLine.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0)
					continue;
				result.Add(new TracedInstruction(Convert.ToUInt32(parts[0], 16), !(parts.Length > 1 && parts[1] == "skip")));
			}
			return result;
		}
	}

	public class STraceServer : IDisposable
	{
		const int InstructionUnit = 2;
		readonly TcpListener _Listener;
		readonly List<TracedInstruction> _Trace;
		readonly object _Lock = new object();
		string _Config;
		bool _Running;

		public int Port => ((IPEndPoint)_Listener.LocalEndpoint).Port;

		/// <summary>
		/// Listens on 127.0.0.1:port (0 picks a free port) and serves each client on its own thread.
		/// </summary>
		public STraceServer(int port, List<TracedInstruction> trace)
		{
			_Trace = trace;
			_Listener = new TcpListener(IPAddress.Loopback, port);
			_Listener.Start();
			new Thread(AcceptLoop) { IsBackground = true, Name = "STrace stub" }.Start();
		}

		void AcceptLoop()
		{
			try
			{
				for (; ; )
				{
					var client = _Listener.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
		}

		void Serve(TcpClient client)
		{
			using (client)
			{
				var stream = client.GetStream();
				bool noAck = false;
				try
				{
					for (; ; )
					{
						int ch = stream.ReadByte();
						if (ch < 0)
							return;
						if (ch != '$')
							continue;

						var payload = ReadPayload(stream);
						if (payload == null)
							return;
						string text = Encoding.ASCII.GetString(payload);
						if (text == BinaryStatsPrefix)
						{
							// The binary GetInstStats packet: 12 raw bytes follow, no checksum, raw reply.
							var args = new byte[12];
							if (ReadExact(stream, args) != args.Length)
								return;
							var reply = GetInstStats(BitConverter.ToUInt32(args, 0), BitConverter.ToInt32(args, 4), BitConverter.ToInt32(args, 8));
							stream.Write(reply, 0, reply.Length);
							// A failed query ends the connection after its status word.
							if (BitConverter.ToInt32(reply, 0) < 0)
								return;
							continue;
						}

						if (!noAck)
							stream.WriteByte((byte)'+');
						if (text == "QStartNoAckMode")
						{
							SendPacket(stream, "OK");
							noAck = true;
							continue;
						}
						SendPacket(stream, HandlePacket(text));
						if (!noAck)
							stream.ReadByte();
					}
				}
				catch (IOException) { }
			}
		}

		const string BinaryStatsPrefix = "qSeggerSTRACE:GetInstStats:";

		/// <summary>
		/// Reads up to '#' and checks the checksum. Returns as soon as the binary stats prefix has
		/// been read, since that packet has no '#'.
		/// </summary>
		static byte[] ReadPayload(Stream stream)
		{
			var payload = new MemoryStream();
			for (; ; )
			{
				int ch = stream.ReadByte();
				if (ch < 0)
					return null;
				if (ch == '#')
					break;
				payload.WriteByte((byte)ch);
				if (payload.Length == BinaryStatsPrefix.Length && Encoding.ASCII.GetString(payload.ToArray()) == BinaryStatsPrefix)
					return payload.ToArray();
			}
			var checksum = new byte[2];
			if (ReadExact(stream, checksum) != 2)
				return null;
			var data = payload.ToArray();
			if (Convert.ToByte(Encoding.ASCII.GetString(checksum), 16) != (byte)data.Sum(b => b))
				throw new IOException("Bad checksum");
			return data;
		}

		static int ReadExact(Stream stream, byte[] buffer)
		{
			int done = 0;
			while (done < buffer.Length)
			{
				int len = stream.Read(buffer, done, buffer.Length - done);
				if (len <= 0)
					break;
				done += len;
			}
			return done;
		}

		static void SendPacket(Stream stream, string payload)
		{
			var data = Encoding.ASCII.GetBytes($"${payload}#{(byte)payload.Sum(c => c):x2}");
			stream.Write(data, 0, data.Length);
		}

		string HandlePacket(string packet)
		{
			const string prefix = "qSeggerSTRACE:";
			if (!packet.StartsWith(prefix))
				return "";

			var parts = packet.Substring(prefix.Length).Split(new[] { ':' }, 2);
			lock (_Lock)
			{
				switch (parts[0])
				{
					case "config":
						_Config = parts.Length > 1 ? parts[1] : "";
						return "0";
					case "caps":
						return "GetInstStats;read";
					case "start":
						if (_Config == null)
							return "E01";
						_Running = true;
						return "0";
					case "stop":
						_Running = false;
						return "0";
					case "read":
						return ReadRecentBranches(Convert.ToInt32(parts[1], 16));
					default:
						return "";
				}
			}
		}

		/// <summary>
		/// The last count branch targets (addresses that do not follow the previous instruction),
		/// oldest first, after their number; each 32-bit word is written as 8 hex digits.
		/// </summary>
		string ReadRecentBranches(int count)
		{
			var targets = new List<uint>();
			for (int i = 1; i < _Trace.Count; i++)
			{
				uint step = _Trace[i].Address - _Trace[i - 1].Address;
				if (step != 2 && step != 4)
					targets.Add(_Trace[i].Address);
			}
			var recent = targets.Skip(Math.Max(0, targets.Count - count)).ToList();
			var result = new StringBuilder(recent.Count.ToString("x8"));
			foreach (var addr in recent)
				result.Append(addr.ToString("x8"));
			return result.ToString();
		}

		/// <summary>
		/// A status word, then for each requested kind (fetch 1, execute 2, skip 8) one 64-bit
		/// counter per instruction of the range and their total. Fails with -1 while not started.
		/// </summary>
		byte[] GetInstStats(uint address, int numInstructions, int mask)
		{
			var result = new MemoryStream();
			lock (_Lock)
			{
				result.Write(BitConverter.GetBytes(_Running ? 0 : -1));
				if (!_Running)
					return result.ToArray();

				foreach (var kind in new[] { 1, 2, 8 })
				{
					if ((mask & kind) == 0)
						continue;
					var counts = new ulong[numInstructions];
					foreach (var insn in _Trace)
					{
						long index = ((long)insn.Address - address) / InstructionUnit;
						if (insn.Address < address || index >= numInstructions)
							continue;
						if (kind == 1 || (kind == 2) == insn.Executed)
							counts[index]++;
					}
					foreach (var count in counts)
						result.Write(BitConverter.GetBytes(count));
					result.Write(BitConverter.GetBytes(counts.Aggregate(0UL, (a, b) => a + b)));
				}
			}
			return result.ToArray();
		}

		public void Dispose()
		{
			_Listener.Stop();
		}
	}
}
