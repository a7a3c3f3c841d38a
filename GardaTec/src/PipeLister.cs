/*
 * Client side of the command line protocol. ListPipes wraps each pipe that PipeFactory.FindPipes
 * finds in a PipeInfo, whose Connect opens it and returns a PipeClient. Exchange sends one command
 * line and blocks until one reply line arrives.
 */
using System;
using System.Linq;
using System.IO;

public class PipeLister
{
	public static PipeInfo[] ListPipes(string pipeName)
	{
		return PipeFactory.FindPipes(pipeName).Select(p => new PipeInfo(p)).ToArray();
	}

	public class PipeClient : IDisposable
	{
		StreamReader _Reader;
		StreamWriter _Writer;
		Stream _Stream;

		public PipeClient(Stream stream)
		{
			_Stream = stream;
			_Reader = new StreamReader(stream);
			_Writer = new StreamWriter(stream) { AutoFlush = true };
		}

		public void Dispose()
		{
			_Stream.Dispose();
		}

		public string Exchange(string command)
		{
			_Writer.WriteLine(command);
			// Returns null if the server closes the pipe before replying.
			return _Reader.ReadLine();
		}
	}

	public class PipeInfo
	{
		IStreamSource _Source;

		public PipeInfo(IStreamSource source)
		{
			_Source = source;
		}

		public PipeClient Connect()
		{
			return new PipeClient(_Source.OpenRead());
		}
		public override string ToString() => _Source.ToString();
	}
}
