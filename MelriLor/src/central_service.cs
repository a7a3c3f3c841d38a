/*
 * Wraps the kernel32 named-pipe functions through P/Invoke, turning failures into Win32Exception
 * or PipeServerUnavailableException, and adds a reader that buffers pipe reads. Server pipes are
 * created under \\.\pipe\ with unlimited instances, and clients open them with CreateFile,
 * retrying while every instance is busy. BufferedPipeReader pulls up to 1024 bytes at a time from
 * a PipeHandle into its own buffer and serves callers from it, refilling only when it is drained.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

public class NativePipeApi
{
    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const int INVALID_HANDLE_VALUE = -1;
    private const uint OPEN_EXISTING = 3;
    private const uint PIPE_READMODE_MESSAGE = 2;
    private const uint PIPE_TYPE_MESSAGE = 4;
    private const uint PIPE_UNLIMITED_INSTANCES = 255;
    private const uint NMPWAIT_WAIT_FOREVER = 0xFFFFFFFF;
    private const int ERROR_PIPE_CONNECTED = 535;
    private const int ERROR_IO_PENDING = 997;
    private const int ERROR_PIPE_BUSY = 231;
    /// <summary>
    /// Public so callers can compare Win32Exception.NativeErrorCode against a broken-pipe failure.
    /// </summary>
    public const int ErrorBrokenPipe = 109;

    [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true)]
    private static extern nint CreateFile(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);

    [DllImport("kernel32.dll", EntryPoint = "WaitNamedPipe", SetLastError = true)]
    private static extern bool WaitNamedPipe(string name, int timeout);

    [DllImport("kernel32.dll", EntryPoint = "CreateNamedPipe", SetLastError = true)]
    private static extern nint CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances, uint outBufferSize, uint inBufferSize, uint defaultTimeout, nint securityAttributes);

    [DllImport("kernel32.dll", EntryPoint = "ConnectNamedPipe", SetLastError = true)]
    private static extern bool ConnectNamedPipe(nint handle, nint overlapped);

    [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
    private static extern bool ReadFile(nint handle, byte[] buffer, uint count, ref uint done, nint overlapped);

    [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
    private static extern bool WriteFile(nint handle, byte[] buffer, uint count, ref uint done, nint overlapped);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", EntryPoint = "DeleteFile", SetLastError = true)]
    public static extern bool DeleteFile(string fileName);

    private static bool IsInvalidHandle(nint handle)
    {
        return (int)handle == INVALID_HANDLE_VALUE;
    }

    public static nint CreateServerPipe(string name, PipeAccess access, bool messageMode)
    {
        // Callers pass the bare name; the pipe namespace prefix is added here.
        string fullName = @"\\.\pipe\" + name;
        uint mode;
        // Message mode sets both message type and message read mode; otherwise mode 0 selects byte
        // mode.
        if (messageMode)
            mode = PIPE_TYPE_MESSAGE | PIPE_READMODE_MESSAGE;
        else
            mode = 0;

        // Output buffer size 0 and input buffer size 1024; the access enum value is passed
        // straight through as the open mode.
        nint handle = CreateNamedPipe(fullName, (uint)access, mode, PIPE_UNLIMITED_INSTANCES, 0, 1024, NMPWAIT_WAIT_FOREVER, IntPtr.Zero);
        if (IsInvalidHandle(handle))
        {
            int error = Marshal.GetLastWin32Error();
            throw new Win32Exception(error, string.Format("CreateNamedPipe failed, win32 error code {0}, pipename '{1}' ", error, name));
        }
        return handle;
    }

    /// <summary>
    /// Accepts either a bare name or a full \\.\pipe path, since FindEntries hands over full paths
    /// from the pipe directory listing.
    /// </summary>
    public static nint OpenClientPipe(string name, FileAccess access, int timeout)
    {
        string fullName = @"\\.\pipe\" + name;
        if (name.StartsWith(@"\\.\pipe"))
            fullName = name;

        uint desiredAccess = 0;
        if ((access & FileAccess.Read) != 0)
            desiredAccess |= GENERIC_READ;
        if ((access & FileAccess.Write) != 0)
            desiredAccess |= GENERIC_WRITE;

        DateTime start = DateTime.Now;
        nint handle;
        int elapsed;
        // Retries only on a busy pipe, waiting the remaining time: with a 1000 ms timeout and 300
        // ms already spent, WaitNamedPipe gets 700 ms. Any other error, or running out of time,
        // drops the Win32 error and throws PipeServerUnavailableException.
        do
        {
            handle = CreateFile(fullName, desiredAccess, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!IsInvalidHandle(handle))
                return handle;
            if (Marshal.GetLastWin32Error() != ERROR_PIPE_BUSY)
                break;
            elapsed = (int)(DateTime.Now - start).TotalMilliseconds;
        } while (elapsed < timeout && WaitNamedPipe(fullName, timeout - elapsed));

        throw new PipeServerUnavailableException();
    }

    /// <summary>
    /// The CloseHandle result is ignored.
    /// </summary>
    public static void ClosePipe(nint handle)
    {
        CloseHandle(handle);
    }

    /// <summary>
    /// Blocks until a client connects because no overlapped structure is passed; a client that
    /// connected between creation and this call reports pipe-connected, which counts as success
    /// here.
    /// </summary>
    public static void ConnectServerPipe(nint handle)
    {
        if (!ConnectNamedPipe(handle, IntPtr.Zero))
        {
            int error = Marshal.GetLastWin32Error();
            if (error == ERROR_PIPE_CONNECTED || error == ERROR_IO_PENDING)
                return;
            throw new Win32Exception(error, string.Format("ConnectNamedPipe failed, win32 error code {0}", error));
        }
    }

    /// <summary>
    /// Returns the byte count reported by WriteFile, which may be less than len; PipeStream.Write
    /// loops on it.
    /// </summary>
    public static uint WritePipe(nint handle, byte[] data, int len)
    {
        uint done = 0;
        if (!WriteFile(handle, data, (uint)len, ref done, IntPtr.Zero))
        {
            int error = Marshal.GetLastWin32Error();
            throw new Win32Exception(error, string.Format("WriteFile failed, win32 error code {0}", error));
        }
        return done;
    }

    /// <summary>
    /// Returns the number of bytes read; any failure, including a broken pipe, throws instead of
    /// returning a negative count.
    /// </summary>
    public static uint ReadPipe(nint handle, byte[] data, int len)
    {
        uint done = 0;
        if (!ReadFile(handle, data, (uint)len, ref done, IntPtr.Zero))
        {
            int error = Marshal.GetLastWin32Error();
            throw new Win32Exception(error, string.Format("ReadFile failed, win32 error code {0}", error));
        }
        return done;
    }

    public class PipeServerUnavailableException : Exception
    {
        public PipeServerUnavailableException() : base("Pipe server not available")
        {
        }
    }

    public enum PipeAccess
    {
        Inbound = 1,
        Outbound = 2,
        Duplex = 3,
    }
}

public class BufferedPipeReader : IDisposable
{
    private readonly PipeHandle _pipe;
    /// <summary>
    /// Index of the first unread byte in _buffer; _bufferedCount is how many unread bytes follow
    /// it.
    /// </summary>
    private int _bufferOffset;
    private int _bufferedCount;
    private byte[] _buffer = new byte[1024];

    public BufferedPipeReader(PipeHandle pipe)
    {
        _pipe = pipe;
    }

    /// <summary>
    /// Serves buffered bytes first and touches the pipe only when they run out. With an empty
    /// buffer, count 1500 and 1024 bytes arriving, it returns 1024 when waitForAll is false; when
    /// true it keeps refilling until 1500 are copied or the pipe yields nothing.
    /// </summary>
    public int ReadBuffered(byte[] data, int offset, int count, bool waitForAll)
    {
        int remaining = count;
        bool readFromPipe = false;
        int total = 0;
        while (true)
        {
            int chunk = Math.Min(_bufferedCount, remaining);
            if (chunk != 0)
            {
                Array.Copy(_buffer, _bufferOffset, data, offset, chunk);
                total += chunk;
                offset += chunk;
                remaining -= chunk;
                _bufferOffset += chunk;
                _bufferedCount -= chunk;
            }

            // When remaining is still positive here, the copy above took every buffered byte, so
            // the buffer is empty and can be refilled from index 0.
            if (remaining == 0)
                return total;
            if (readFromPipe && !waitForAll)
                return total;

            _bufferOffset = 0;
            int done = _pipe.ReadBytes(_buffer, _buffer.Length);
            _bufferedCount = Math.Max(done, 0);
            // A read of zero ends the call, returning whatever was already copied, or 0 if nothing
            // was.
            if (done <= 0)
            {
                if (total != 0)
                    return total;
                return done;
            }
            readFromPipe = true;
        }
    }

    public void Dispose()
    {
        _pipe?.Dispose();
    }
}
