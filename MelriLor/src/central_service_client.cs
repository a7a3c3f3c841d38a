/*
 * Provides local inter-process messaging on any platform: named pipes wrapped as a Stream on
 * Windows and Unix domain sockets under /tmp elsewhere. ServerEndpointListener picks the listener
 * for the platform and hands each connection to a handler as a Stream.
 * PipeUtilities.CreateListener names the endpoint after a prefix and the process id, and
 * FindEntries lists endpoints by prefix so ServerLocator can connect to them and exchange one-line
 * requests and replies.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;
using IClientNamedPipe = IStreamSource;

public class PipeHandle : IDisposable
{
    protected nint handle;

    public PipeHandle(nint handle)
    {
        this.handle = handle;
    }

    /// <summary>
    /// Always writes from index 0 of data; callers with an offset copy into a temporary array
    /// first, as PipeStream does.
    /// </summary>
    public int WriteBytes(byte[] data, int len)
    {
        return (int)NativePipeApi.WritePipe(this.handle, data, len);
    }

    public int ReadBytes(byte[] data, int len)
    {
        return (int)NativePipeApi.ReadPipe(this.handle, data, len);
    }

    public void Close()
    {
        NativePipeApi.ClosePipe(this.handle);
    }

    public void Dispose()
    {
        this.Close();
    }
}

public class ServerPipeHandle : PipeHandle
{
    public ServerPipeHandle(nint handle) : base(handle)
    {
    }

    /// <summary>
    /// Message mode is the default; NamedPipeListener passes its own flag in that position.
    /// </summary>
    public static ServerPipeHandle Create(string name, NativePipeApi.PipeAccess access, bool messageMode = true)
    {
        return new ServerPipeHandle(NativePipeApi.CreateServerPipe(name, access, messageMode));
    }

    public void WaitForConnection()
    {
        NativePipeApi.ConnectServerPipe(handle);
    }
}

public class ClientPipeHandle : PipeHandle
{
    public ClientPipeHandle(nint handle) : base(handle)
    {
    }

    /// <summary>
    /// Throws PipeServerUnavailableException if no instance becomes free within timeout
    /// milliseconds.
    /// </summary>
    public static ClientPipeHandle Open(string name, FileAccess access, int timeout = 1000)
    {
        return new ClientPipeHandle(NativePipeApi.OpenClientPipe(name, access, timeout));
    }
}

/// <summary>
/// An unbuffered, non-seekable Stream over a pipe handle, used for both server-side and client
/// connections.
/// </summary>
public class PipeStream : Stream
{
    private readonly PipeHandle connection;

    public PipeStream(PipeHandle connection)
    {
        this.connection = connection;
    }

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => true;

    public override long Length => throw new NotSupportedException();

    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override void Flush()
    {
    }

    /// <summary>
    /// With offset 0 it reads straight into the caller's array; otherwise it reads into a temporary
    /// array and copies only the bytes actually read.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (offset == 0)
            return connection.ReadBytes(buffer, count);
        var tempBuf = new byte[count];

        var actuallyRead = connection.ReadBytes(tempBuf, count);

        Array.Copy(tempBuf, 0, buffer, offset, actuallyRead);
        return actuallyRead;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        byte[] temp = null;
        // Partial writes advance offset, so after 60 of 100 bytes are written the remaining 40 go
        // through the copy path; a write of 0 throws instead of looping forever.
        while (count > 0)
        {
            int actuallyWritten;
            if (offset == 0)
            {
                actuallyWritten = connection.WriteBytes(buffer, count);
            }
            else
            {
                if (temp == null)
                    temp = new byte[count];
                Array.Copy(buffer, offset, temp, 0, count);
                actuallyWritten = connection.WriteBytes(temp, count);
            }

            if (actuallyWritten == 0)
                throw new IOException("Failed to write to a named pipe");

            offset += actuallyWritten;
            count -= actuallyWritten;
        }
    }

    public override void Close()
    {
        connection.Close();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        connection.Dispose();
    }
}

public class ServerEndpointListener : IDisposable
{
    public readonly PipeName Endpoint;
    private IDisposable _server;
    /// <summary>
    /// Windows passes only the bare name to NamedPipeListener, while other platforms bind a socket
    /// file at GetPath; the handler gets a PipeStream or a NetworkStream that owns its socket.
    /// </summary>
    public ServerEndpointListener(PipeName name, Action<Stream> commandHandler)
    {
        Endpoint = name;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _server = new NamedPipeListener(name.Name, c => commandHandler(new PipeStream(c)), false);
        }
        else
        {
            _server = new UnixSocketListener(name, c => commandHandler(new NetworkStream(c, true)));
        }
    }

    public void Dispose()
    {
        _server.Dispose();
    }
}

[Serializable]
public struct PipeName
{
    public readonly string Name;
    public const string SocketDirectory = "/tmp";

    private PipeName(string name)
    {
        Name = name;
    }

    public static PipeName FromName(string name)
    {
        return new PipeName(name);
    }

    public string GetPath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return @"\\.\pipe\" + Name;
        return Path.Combine(SocketDirectory, Name + ".sock");
    }

    public override string ToString()
    {
        return Name;
    }
}

public class UnixSocketListener : IDisposable
{
    private Socket _socket;
    private Action<Socket> _connectionReceived;
    private bool _disposed;
    private string _path;
    private UnixDomainSocketEndPoint _endPoint;

    /// <summary>
    /// Binds and listens before starting the accept thread, so clients can connect as soon as the
    /// constructor returns.
    /// </summary>
    public UnixSocketListener(PipeName name, Action<Socket> connectionReceived)
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        _path = name.GetPath();
        _endPoint = new UnixDomainSocketEndPoint(_path);
        socket.Bind(_endPoint);
        _socket = socket;
        _socket.Listen();
        _connectionReceived = connectionReceived;
        new Thread(ThreadProc).Start();
    }

    public void Dispose()
    {
        // Set before the self-connect below, so the accept thread sees it after Accept returns and
        // exits; afterwards the socket file is deleted, with deletion failures ignored.
        _disposed = true;
        using (var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP))
        {
            socket.Connect(_endPoint);
        }

        _socket.Dispose();
        try
        {
            File.Delete(_path);
        }
        catch
        {
        }
    }

    private void ThreadProc()
    {
        try
        {
            // Each accepted connection gets its own thread; once the listening socket is closed,
            // Accept throws and the catch ends the loop.
            while (true)
            {
                var connection = _socket.Accept();
                if (_disposed)
                {
                    connection.Dispose();
                    return;
                }

                if (connection != null)
                    new Thread(() => HandleConnection(connection)).Start();
            }
        }
        catch
        {
        }
    }

    private void HandleConnection(Socket connection)
    {
        try
        {
            // The socket is disposed once the handler returns; exceptions from the handler are
            // swallowed.
            using (connection)
            {
                _connectionReceived?.Invoke(connection);
            }
        }
        catch
        {
        }
    }
}

public class ServerLocator
{
    public static DiscoveredServer[] DiscoverServers(string namePrefix)
    {
        return PipeUtilities.FindEntries(namePrefix).Select(e => new DiscoveredServer(e)).ToArray();
    }

    /// <summary>
    /// Speaks a line protocol over one stream; AutoFlush sends each request before the reply is
    /// read.
    /// </summary>
    public class ServerSession : IDisposable
    {
        private StreamReader Reader;
        private StreamWriter Writer;
        private Stream stream;

        public ServerSession(Stream s)
        {
            this.stream = s;
            Reader = new StreamReader(s);
            Writer = new StreamWriter(s) {AutoFlush = true};
        }

        /// <summary>
        /// Disposes only the underlying stream; the reader and writer are not disposed separately.
        /// </summary>
        public void Dispose()
        {
            this.stream.Dispose();
        }

        /// <summary>
        /// Blocks until the peer sends a line; returns null if the stream ends first.
        /// </summary>
        public string SendRequest(string msg)
        {
            Writer.WriteLine(msg);
            return Reader.ReadLine();
        }
    }

    public class DiscoveredServer
    {
        private IClientNamedPipe _entry;

        public DiscoveredServer(IClientNamedPipe entry)
        {
            _entry = entry;
        }

        /// <summary>
        /// Opens a new connection on each call; the caller owns and disposes the returned session.
        /// </summary>
        public ServerSession Connect()
        {
            return new ServerSession(_entry.OpenStream());
        }

        public override string ToString()
        {
            return _entry.ToString();
        }
    }
}

public static class PipeUtilities
{
    /// <summary>
    /// Returns null when no name is given; appending the process id gives each process its own
    /// endpoint, so "svc" in process 4321 listens on "svc_4321".
    /// </summary>
    public static IDisposable CreateListener(string pipeName, Action<Stream> commandHandler)
    {
        if (pipeName == null)
            return null;
        return new ServerEndpointListener(PipeName.FromName(pipeName + "_" + Process.GetCurrentProcess().Id), commandHandler);
    }

    public static IClientNamedPipe[] FindEntries(string namePrefix)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Matches the prefix plus underscore case-insensitively against full paths in the pipe
            // namespace, and those full paths go unchanged to OpenClientPipe.
            return Directory.GetFiles(@"\\.\pipe").Where(n => n.StartsWith(@"\\.\pipe\" + namePrefix + "_", StringComparison.OrdinalIgnoreCase)).Select(n => new WindowsPipeEntry(n)).ToArray();
        }

        // Globs /tmp for prefix_*, which matches the .sock files UnixSocketListener creates there.
        return Directory.GetFiles("/tmp", namePrefix + "_*").Select(n => new UnixSocketEntry(n)).ToArray();
    }

    class UnixSocketEntry : IClientNamedPipe
    {
        string path;
        public UnixSocketEntry(string path) { this.path = path; }

        public Stream OpenStream()
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            socket.Connect(new UnixDomainSocketEndPoint(path));
            return new NetworkStream(socket, true);
        }

        public override string ToString()
        {
            // Shows just the file name, for example "svc_4321.sock" here and "svc_4321" for a
            // Windows pipe.
            return Path.GetFileName(path);
        }
    }

    class WindowsPipeEntry : IClientNamedPipe
    {
        readonly string path;

        public WindowsPipeEntry(string moniker)
        {
            path = moniker;
        }

        public Stream OpenStream()
        {
            return new PipeStream(ClientPipeHandle.Open(path, FileAccess.ReadWrite, 1000));
        }

        public override string ToString()
        {
            return Path.GetFileName(path);
        }
    }
}
