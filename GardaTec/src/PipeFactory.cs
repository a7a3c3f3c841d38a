/*
 * Creates the server end of a named pipe and finds server pipes from the client side.
 * CreateListener appends the current process id, so base name "Cmd" in process 1234 becomes
 * "Cmd_1234". FindPipes matches every pipe named with the base name plus an underscore.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;

public static class PipeFactory
{
	public static IDisposable CreateListener(string name, Action<Stream> handler)
	{
		if (name == null)
			return null;
		return new PipeServerLoop(NamedPipeServer.Create(name + "_" + Process.GetCurrentProcess().Id.ToString()), handler);
	}

	public static IStreamSource[] FindPipes(string baseName)
	{
		IStreamSource[] pipes = Directory.GetFiles(@"\\.\pipe")
			.Where(f => f.StartsWith(@"\\.\pipe\" + baseName + "_", StringComparison.OrdinalIgnoreCase))
			.Select(f => new NamedPipe(f))
			.ToArray();
		return pipes;
	}

	class NamedPipe : IStreamSource
	{
		string _FileName;

		public NamedPipe(string fileName)
		{
			_FileName = fileName;
		}

		public Stream OpenRead()
		{
			// Waits up to 1000 ms for the pipe.
			var pipe = new NamedPipeClientStream(".", Path.GetFileName(_FileName), PipeDirection.InOut);
			pipe.Connect(1000);
			return pipe;
		}

		public override string ToString()
		{
			return Path.GetFileName(_FileName);
		}
	}
}
