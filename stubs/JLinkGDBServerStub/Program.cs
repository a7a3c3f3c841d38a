// Starts the J-Link GDB server stand-in (see STraceServer.cs):
//   dotnet run --project stubs/JLinkGDBServerStub -- [--port N] [--trace FILE]
// Port 0 picks a free port; the port in use is printed.
using System;
using System.IO;
using System.Threading;

namespace JLinkGDBServerStub
{
	static class Program
	{
		static void Main(string[] args)
		{
			int port = 2331;
			string traceFile = Path.Combine(AppContext.BaseDirectory, "sample-trace.txt");
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--port")
					port = int.Parse(args[i + 1]);
				else if (args[i] == "--trace")
					traceFile = args[i + 1];
			}

			using var server = new STraceServer(port, TracedInstruction.Parse(File.ReadAllLines(traceFile)));
			Console.WriteLine($"Listening on 127.0.0.1:{server.Port}");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
