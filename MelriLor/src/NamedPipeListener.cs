/*
 * Accepts named-pipe connections on a chain of threads: each thread waits on the current server
 * instance, swaps in a fresh instance, starts the next waiting thread and then runs the handler on
 * the connected one. Dispose sets a flag and connects once itself, waking the waiting thread so it
 * exits without calling the handler.
 */
using System;
using System.IO;
using System.Threading;

public class NamedPipeListener : IDisposable
{
    private Action<PipeHandle> _commandReceived;
    protected ServerPipeHandle _server;
    protected string _name;
    bool _disposed;
    readonly bool _allowOtherUsers;
    public bool CloseConnectionAfterHandler = true;

    public NamedPipeListener(string name, Action<PipeHandle> command, bool allowOtherUsers)
    {
        _name = name;
        _commandReceived = command;
        _allowOtherUsers = allowOtherUsers;
        _server = ServerPipeHandle.Create(_name, NativePipeApi.PipeAccess.Duplex, allowOtherUsers);
        new Thread(_ThreadProc).Start();
    }

    protected void _ThreadProc()
    {
        try
        {
            Thread.CurrentThread.Name = "Server thread";
            // Blocks until a client connects; a failure here or in any later step ends this thread
            // silently through the outer catch.
            _server.WaitForConnection();
            if (_disposed)
                return;
            // The fresh instance replaces _server before the next thread starts, so that thread
            // waits on it and Dispose closes the instance actually waiting.
            var curr = Interlocked.Exchange(ref _server, ServerPipeHandle.Create(_name, NativePipeApi.PipeAccess.Duplex, _allowOtherUsers));
            try
            {
                new Thread(_ThreadProc).Start();
                _commandReceived?.Invoke(curr);
            }
            finally
            {
                // A handler must not keep using the handle after returning unless
                // CloseConnectionAfterHandler is false.
                if (CloseConnectionAfterHandler)
                    curr?.Dispose();
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        // Set before the wake-up connect so the woken thread sees it and returns.
        _disposed = true;
        try
        {
            using (var client = ClientPipeHandle.Open(_name, FileAccess.ReadWrite, 1000))
            {

            }
        }
        catch
        {
        }
        _server?.Close();
    }
}
