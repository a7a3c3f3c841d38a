/*
 * Serves line-based commands over a named pipe from PipeFactory.CreateListener, which calls
 * HandleConnection with each connection's stream. Every command line gets one reply line: "+"
 * followed by the handler's result, or "-" followed by the innermost exception message. Commands
 * registered with callOnThreadPool run at once inside the reading loop. All others are posted
 * through _Host.Status.ProductVersion.Async and resolved by HandleCommand, first against built-in
 * names and then against _Handlers. Open connections are kept in _Connections so Dispose can close
 * them, and ConnectionHandle puts off closing a stream while a posted command still writes to it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;

using DravidorDevTools.Documents;

/// <summary>
/// The actual pipe functionality is not here to simplify debugging of the pipe commands.
/// </summary>
public class CommandServer : IDisposable
{
	IHostService _Host;
	IDisposable _Listener;
	readonly List<ConnectionHandle> _Connections = new List<ConnectionHandle>();

	public CommandServer(IHostService host, string pipeName)
	{
		_Host = host;
		_Listener = PipeFactory.CreateListener(pipeName, HandleConnection);
	}

	void HandleConnection(Stream stream)
	{
		// The handle is registered before reading starts, so Dispose can reach this connection
		// even while it waits in ReadLine.
		ConnectionHandle handle = new ConnectionHandle(stream);
		lock (_Connections)
			_Connections.Add(handle);

		StreamReader reader = new StreamReader(stream);
		StreamWriter writer = new StreamWriter(stream) { AutoFlush = true };
		try
		{
			for (;;)
			{
				string line = reader.ReadLine();
				// A null line means the client closed its end, and the finally block then
				// unregisters the handle.
				if (line == null)
					return;

				try
				{
					var command = Pluralizer.SplitAtFirst(line, ' ', line, null);
					Func<string, string> handler = null;
					lock (_NonSynchronousHandlers)
						_NonSynchronousHandlers.TryGetValue(command.Key, out handler);

					if (handler != null)
					{
						writer.WriteLine("+" + handler(command.Value));
						continue;
					}

					// The loop goes on reading without waiting for this callback, so a reply from
					// a thread-pool handler can reach the client before the reply to an earlier
					// posted command. The whole line is passed on and split again by
					// HandleCommand.
					_Host.Status.ProductVersion.Async(() =>
					{
						// A server disposed while the command waited has closed the stream, so the
						// command is dropped.
						if (handle.IsDisposed)
							return;
						// Hold stops Dispose from closing the stream mid-reply: CloseStream then
						// only marks the handle, and the stream is closed when the hold is
						// released.
						using (handle.Hold())
						{
							string reply = HandleCommand(line);
							writer.WriteLine("+" + reply);
						}
					}, DispatchPriority.Normal);
				}
				catch (Exception ex)
				{
					writer.WriteLine("-" + StatusReport.GetInnermostException(ex).Message);
				}
			}
		}
		finally
		{
			lock (_Connections)
				_Connections.Remove(handle);
		}
	}

	public virtual void Dispose()
	{
		// The connection list is copied under the lock and closed outside it, because
		// HandleConnection removes entries in its own finally block.
		_Listener.Dispose();
		ConnectionHandle[] connections;
		lock (_Connections)
			connections = _Connections.ToArray();
		foreach (ConnectionHandle connection in connections)
			connection.CloseStream();
	}

	/// <summary>
	/// Names match case-insensitively, and registering a name again replaces its handler. A name in
	/// both tables resolves to the thread-pool one, since HandleConnection checks that table first.
	/// </summary>
	public void RegisterCommand(string name, Func<string, string> handler, bool callOnThreadPool = false)
	{
		if (callOnThreadPool)
			lock (_NonSynchronousHandlers)
				_NonSynchronousHandlers[name] = handler;
		else
			_Handlers[name] = handler;
	}

	class ConnectionHandle
	{
		Stream _Stream;
		bool _Disposed, _KeepPipeAlive;
		public bool IsDisposed
		{
			get => _Disposed;
			private set => _Disposed = value;
		}

		public ConnectionHandle(Stream stream)
		{
			_Stream = stream;
		}

		public void CloseStream()
		{
			IsDisposed = true;
			if (!_KeepPipeAlive)
				DisposeHelper.Dispose(ref _Stream);
		}

		public IDisposable Hold()
		{
			_KeepPipeAlive = true;
			return new DisposeHelper(ReleaseHold);
		}

		void ReleaseHold()
		{
			_KeepPipeAlive = false;
			if (IsDisposed)
				DisposeHelper.Dispose(ref _Stream);
		}
	}

	/// <summary>
	/// Handles client->parent commands, e.g. OpenDocument, Probe, GetWorkspace, GetVersion, Activate.
	/// </summary>
	private string HandleCommand(string s)
	{
		var p = Pluralizer.SplitAtFirst(s, ' ', s, null);
		// Built-in names are matched in lower case, and any other name falls through to the
		// case-insensitive _Handlers table.
		switch (p.Key.ToLower())
		{
			case "activate":
				_Host.Stop2();
				return "OK";
			case "shutdown":
				_Host.Start();
				return "OK";
			case "probedoc":
				{
					ProjectWorkspace workspace = _Host.Status.Workspace;
					workspace.GetProjectForDocument(new DocumentPath(p.Value ?? throw new Exception("Missing document path")), out int pos);
					return pos.ToString();
				}
			case "opendoc":
				_Host.OpenDocument2(new DocumentPath(p.Value ?? throw new Exception("Missing document path")), null, OpenOptions.None);
				return "OK";
			case "getworkspace":
				return _Host.Status.Workspace.WorkspacePath;
			case "getpid":
				return Process.GetCurrentProcess().Id.ToString();
			case "getversion":
				return _Host.HostVersion.ToString();
			case "getbasedir":
				return AppDomain.CurrentDomain.BaseDirectory;
			default:
				Func<string, string> handler;
				if (_Handlers.TryGetValue(p.Key, out handler))
					return handler(p.Value);
				else
					throw new Exception("Unsupported command");
		}
	}

	/// <summary>
	/// Sets up a suitable server if the pipe name is not null. Otherwise returns null.
	/// </summary>
	public static CommandServer TryCreate(IHostService host, string pipeName)
	{
		if (pipeName == null)
			return null;
		try
		{
			return new CommandServer(host, pipeName);
		}
		catch
		{
			return null;
		}
	}

	readonly Dictionary<string, Func<string, string>> _Handlers = new Dictionary<string, Func<string, string>>(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<string, Func<string, string>> _NonSynchronousHandlers = new Dictionary<string, Func<string, string>>(StringComparer.OrdinalIgnoreCase);
}
