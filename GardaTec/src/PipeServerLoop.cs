using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

/// <summary>A named pipe that clients connect to, one connection at a time per Accept.</summary>
public sealed class NamedPipeServer : IDisposable
{
	readonly string _Name;
	NamedPipeServerStream _Waiting;
	volatile bool _Disposed;

	NamedPipeServer(string name)
	{
		_Name = name;
	}

	public static NamedPipeServer Create(string name) => new NamedPipeServer(name);

	/// <summary>Waits for the next client and gives its connection; null once the server is disposed.</summary>
	public Stream Accept()
	{
		var pipe = new NamedPipeServerStream(_Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
		_Waiting = pipe;
		try
		{
			if (_Disposed)
				throw new ObjectDisposedException(_Name);
			pipe.WaitForConnection();
			return pipe;
		}
		catch when (_Disposed)
		{
			pipe.Dispose();
			return null;
		}
	}

	public void Dispose()
	{
		_Disposed = true;
		_Waiting?.Dispose();
	}
}

/// <summary>
/// Serves a named pipe on a thread of its own: each client that connects is handed to the handler
/// on a thread of its own; the handler owns the connection from then on (replies it posts may
/// still write to it after it returns). A client that drops the connection ends only its own
/// thread. Disposing stops the loop.
/// </summary>
public sealed class PipeServerLoop : IDisposable
{
	readonly NamedPipeServer _Server;
	readonly Action<Stream> _Handler;

	public PipeServerLoop(NamedPipeServer server, Action<Stream> handler)
	{
		_Server = server;
		_Handler = handler;
		new Thread(Run) { IsBackground = true, Name = "Pipe server" }.Start();
	}

	void Run()
	{
		for (;;)
		{
			Stream connection = _Server.Accept();
			if (connection == null)
				return;
			new Thread(() =>
			{
				try
				{
					_Handler(connection);
				}
				catch (IOException)
				{
				}
			}) { IsBackground = true, Name = "Pipe connection" }.Start();
		}
	}

	public void Dispose() => _Server.Dispose();
}
