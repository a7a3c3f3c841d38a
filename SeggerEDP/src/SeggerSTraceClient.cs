/*
 * Runs Segger streaming instruction trace through a GDB stub over the connection owned by the base
 * class. StartStatisticalTracing connects if needed, then sends config, caps and start queries,
 * and returns a nested tracer that shares the client's socket and command lock. GetRecentAddresses
 * decodes a hex reply of 4-byte words: a valid-bit count followed by addresses. The nested tracer
 * writes a binary GetInstStats packet and reads back fixed-size fetch, execute and skip count
 * blocks; Stop ends tracing.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Text;
using BSPEngine;
using System.Linq;

namespace SeggerEDP
{
	class SeggerSTraceClient : BasicGDBClient, IInstructionTracer, IInstructionTracer2
	{
		Thread _TracingThread;
		string _TraceFile;
		byte[] _FileHeader;
		readonly SeggerDebugSettings _Settings;

		public SeggerSTraceClient(int port, SeggerDebugSettings settings) : base(port)
		{
			_Settings = settings;
		}

		/// <summary>
		/// Accepts upper and lower case; any other character throws, which aborts decoding of the
		/// whole reply.
		/// </summary>
		static int ParseHexCharacter(char ch)
		{
			if (ch >= '0' && ch <= '9')
				return ch - '0';
			else if (ch >= 'a' && ch <= 'f')
				return ch - 'a' + 10;
			else if (ch >= 'A' && ch <= 'F')
				return ch - 'A' + 10;
			else
				throw new Exception("Invalid hex character: " + ch);
		}

		/// <summary>
		/// Reads two hex digits starting at offset, with the high nibble first, so "3F" gives 0x3F.
		/// </summary>
		static byte ToByte(string hex, int offset)
		{
			return (byte)((ParseHexCharacter(hex[offset]) << 4) | (byte)ParseHexCharacter(hex[offset + 1]));
		}
		public int InstructionSizeInBytes => 2;
		public IStatisticalInstructionTracer StartStatisticalTracing()
		{
			// Connects lazily on first use.
			if (!HasSocket)
				Start();

			if (_TracingThread?.IsAlive ?? false)
				throw new Exception("Tracing thread is already running.");

			string configLine = _Settings.STraceConfigurationLine;
			// A non-empty configuration line gets a colon prefix, so the same suffix yields
			// "qSeggerSTRACE:config:<line>" and "qSeggerSTRACE:caps:<line>".
			if (!string.IsNullOrEmpty(configLine))
				configLine = ":" + configLine;

			var reply = ExecuteCommand("qSeggerSTRACE:config" + configLine, false, true);
			if (reply != "")
			{
				// An empty reply passes. Otherwise the reply must be hex with the top bit clear,
				// so "FFFFFFFF" casts to -1 and is rejected.
				if (!uint.TryParse(reply, System.Globalization.NumberStyles.AllowHexSpecifier, null, out var cfgSetting) || (int)cfgSetting < 0)
					throw new Exception("Unexpected reply from qSeggerSTRACE:config:" + reply);
			}


			reply = ExecuteCommand("qSeggerSTRACE:caps" + configLine, false, true);
			// A null reply also fails this check.
			if(reply?.Contains("GetInstStats") != true)
				throw new Exception("Segger GDB stub does not support GetInstStats packet");

			reply = ExecuteCommand("qSeggerSTRACE:start", false, true);
			if (reply != "")
			{
				if (!uint.TryParse(reply, System.Globalization.NumberStyles.AllowHexSpecifier, null, out var cfgSetting) || (int)cfgSetting < 0)
					throw new Exception("Unexpected reply from qSeggerSTRACE:start:" + reply);
			}

			return new StatisticalInstructionTracer(this);
		}

		public RecentAddressDump GetRecentAddresses(int count)
		{
			// With count=3 the limit is 16 bytes, which is 32 hex characters. Replies as short as
			// 4 bytes, the header alone, are accepted.
			int expectedSize = count * 4 + 4;
			var buf = ExecuteCommand($"qSeggerSTRACE:read:{count:x}", false, true);
			int len = buf.Length / 2;
			if (len > expectedSize || len < 4)
				throw new Exception("Unexpected reply length from qSeggerSTRACE:read: " + buf.Length);

			byte[] converted = new byte[4];
			int numValidBits = 0;
			// The header word is left out of this array. Bytes past the last whole 4-byte group
			// are dropped by integer division.
			ulong[] addresses = new ulong[len / 4 - 1];

			for (int i = 0; i < len / 4; i++)
			{
				// Each 4-byte group is byte-reversed before BitConverter reads it.
				converted[0] = ToByte(buf, (i * 4 + 3) * 2);
				converted[1] = ToByte(buf, (i * 4 + 2) * 2);
				converted[2] = ToByte(buf, (i * 4 + 1) * 2);
				converted[3] = ToByte(buf, (i * 4 + 0) * 2);
				if (i == 0)
					numValidBits = BitConverter.ToInt32(converted, 0);
				else
					addresses[i - 1] = BitConverter.ToUInt32(converted, 0);
			}

			// A zero valid-bit count yields no addresses even when the reply carried words.
			if (numValidBits == 0)
				return new RecentAddressDump() { Addresses = new ulong[0], BranchesOnly = true };

			return new RecentAddressDump() { Addresses = addresses, BranchesOnly = true };
		}

		public event Action<Exception> Exception;

		class StatisticalInstructionTracer : IStatisticalInstructionTracer
		{
			SeggerSTraceClient _Client;

			public StatisticalInstructionTracer(SeggerSTraceClient client)
			{
				_Client = client;
			}

			public StructuredTraceStatistics Statistics => throw new NotImplementedException();
			public void Dispose()
			{
			}
			
			/// <summary>
			/// The layout is numOffsets 8-byte per-offset counts, followed by one 8-byte total.
			/// </summary>
			static InstructionCounts ParseStatsPacket(byte[] arr, int ofs, int numOffsets)
			{
				var ret = new InstructionCounts();
				ret.Total = BitConverter.ToUInt64(arr, ofs + numOffsets * 8);
				ret.PerOffset = new ulong[numOffsets];
				for (int i = 0; i < numOffsets; i++)
					ret.PerOffset[i] = BitConverter.ToUInt64(arr, ofs + 8 * i);
				return ret;
			}

			public InstructionRangeStatistics QueryInstructionRangeStatistics(BSPEngine.InstructionStatisticsType type, ulong address, int sizeInBytes)
			{
				int numInstructions = sizeInBytes / 2;
				var fullCmd = Encoding.ASCII.GetBytes("$qSeggerSTRACE:GetInstStats:")
					.Concat(BitConverter.GetBytes((uint)address))
					.Concat(BitConverter.GetBytes(numInstructions))
					.Concat(BitConverter.GetBytes(1 | 2 | 8)).ToArray();

				// The value is in bytes: each block holds numInstructions+1 8-byte values. With
				// sizeInBytes=8 there are 4 instructions, 40 bytes per block, and 4+3*40=124 bytes
				// in all.
				int dwordsPerPacket = (numInstructions + 1) * 8;
				int resultBytes = 4 + 3 * dwordsPerPacket;
				byte[] reply = new byte[resultBytes];
				int numReceived;
				// Holding the lock keeps other commands on the shared socket from interleaving
				// between this write and its read.
				lock (_Client._CommandLock)
				{
					_Client.Socket.GetStream().Write(fullCmd, 0, fullCmd.Length);
					numReceived = _Client.Socket.GetStream().ReadExact(reply, resultBytes);
				}

				// The status word is checked before the length, so a stub error is reported even
				// when the reply is short.
				if (numReceived >= 4)
				{
					var res = BitConverter.ToInt32(reply, 0);
					if (res < 0)
						throw new Exception($"GetInstStats reported error {res}");
				}

				if (numReceived != resultBytes)
					throw new Exception($"Unexpected reply length for GetInstStats: {numReceived} instead of {resultBytes}");

				var ret = new InstructionRangeStatistics() { Address = address, SizeInInstructions = numInstructions };
				int idx = 4;
				// All three blocks are always in the reply. idx advances past the blocks that were
				// not requested so the later offsets stay aligned.
				if ((type & InstructionStatisticsType.Fetch) != 0)
					ret.Fetch = ParseStatsPacket(reply, idx, numInstructions);
				idx += dwordsPerPacket;
				if ((type & InstructionStatisticsType.Execute) != 0)
					ret.Exec = ParseStatsPacket(reply, idx, numInstructions);
				idx += dwordsPerPacket;
				if ((type & InstructionStatisticsType.Skip) != 0)
					ret.Skip = ParseStatsPacket(reply, idx, numInstructions);
				idx += dwordsPerPacket;

				return ret;
			}

			public void Stop()
			{
				// Dispose does nothing, so tracing continues until this is called.
				_Client.ExecuteCommand("qSeggerSTRACE:stop", false, true);
			}
		}

	}
}
