// Starts the language-model server stand-in (see ChatCompletionServer.cs):
//   dotnet run --project stubs/ChatCompletionServerStub -- [--port N] [--model NAME]...
// Port 0 picks a free port; the endpoint to give the IDE is printed.
using System;
using System.Collections.Generic;
using System.Threading;

namespace ChatCompletionServerStub
{
	static class Program
	{
		static void Main(string[] args)
		{
			int port = 8080;
			var models = new List<string>();
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--port")
					port = int.Parse(args[i + 1]);
				else if (args[i] == "--model")
					models.Add(args[i + 1]);
			}

			using var server = new ChatCompletionServer(port, models.Count > 0 ? models.ToArray() : new[] { "stub-model" });
			Console.WriteLine($"Listening on {server.Endpoint}");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
