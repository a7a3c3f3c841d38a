using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

/// <summary>A file that is deleted when disposed.</summary>
public class TemporaryFile : IDisposable
{
	public TemporaryFile(string path)
	{
		Path = path;
	}

	public string Path { get; }

	public void Dispose()
	{
		try
		{
			if (File.Exists(Path))
				File.Delete(Path);
		}
		catch (IOException)
		{
		}
	}

	public override string ToString() => Path;
}

/// <summary>What to run in a pseudo-terminal, and the terminal's initial size.</summary>
public class PtyStartInfo
{
	public string Executable;
	public string[] Arguments = Array.Empty<string>();
	public string WorkingDirectory;
	public int Rows = 25;
	public int Columns = 80;
	public readonly List<string> Options = new List<string>();
	public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();

	/// <summary>
	/// "--ptyexec": start the program through this application's pty helper, so that it runs
	/// attached to the pseudo-terminal as its controlling terminal.
	/// </summary>
	public void AddOption(string option) => Options.Add(option);
}

/// <summary>
/// A program running in a pseudo-terminal. InputStream gives what it writes (its terminal output),
/// OutputStream takes what is typed to it.
/// </summary>
public abstract class PtyProcess : IDisposable
{
	public abstract Stream InputStream { get; }
	public abstract Stream OutputStream { get; }
	public abstract void Start();
	public abstract void Resize(int columns, int rows);
	public abstract bool WaitForExit(int timeout);
	public abstract int ExitCode { get; }
	public abstract void Dispose();
}

public static class PtyFactory
{
	/// <summary>
	/// On Linux and macOS the program gets a real pseudo-terminal (through the --ptyexec helper
	/// when asked for); elsewhere it runs with redirected standard streams.
	/// </summary>
	public static PtyProcess Create(PtyStartInfo startInfo)
	{
		if (startInfo.Options.Contains("--ptyexec") && (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX)))
			return new UnixPtyProcess(startInfo);
		return new PipeProcess(startInfo);
	}

	/// <summary>
	/// Opens a master/slave pseudo-terminal pair, writes a job file for the helper (the running
	/// application started with "--ptyexec SLAVEFD JOBFILE", which attaches the slave as its
	/// terminal and starts the job) and talks to the program through the master.
	/// </summary>
	class UnixPtyProcess : PtyProcess
	{
		const int O_RDWR = 2;

		[StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
		struct WinSize
		{
			public ushort Rows, Columns, XPixels, YPixels;
		}

		[DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
		[DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
		[DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
		[DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
		[DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
		[DllImport("libc", SetLastError = true)] static extern int close(int fd);
		[DllImport("libc", SetLastError = true)] static extern int ioctl(int fd, ulong request, ref WinSize size);

		static ulong TIOCSWINSZ => RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? 0x80087467UL : 0x5414UL;
		static int O_NOCTTY => RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? 0x20000 : 0x100;

		readonly PtyStartInfo _StartInfo;
		int _Master = -1, _Slave = -1;
		FileStream _Read, _Write;
		Process _Helper;

		public UnixPtyProcess(PtyStartInfo startInfo)
		{
			_StartInfo = startInfo;
		}

		public override Stream InputStream => _Read;
		public override Stream OutputStream => _Write;

		public override void Start()
		{
			_Master = posix_openpt(O_RDWR | O_NOCTTY);
			if (_Master < 0 || grantpt(_Master) != 0 || unlockpt(_Master) != 0)
				throw new IOException("Cannot open a pseudo-terminal (error " + Marshal.GetLastWin32Error() + ")");
			string slaveName = Marshal.PtrToStringAnsi(ptsname(_Master));
			_Slave = open(slaveName, O_RDWR | O_NOCTTY);
			if (_Slave < 0)
				throw new IOException("Cannot open " + slaveName);
			Resize(_StartInfo.Columns, _StartInfo.Rows);

			var handle = new SafeFileHandle(_Master, false);
			_Read = new FileStream(handle, FileAccess.Read, 1);
			_Write = new FileStream(handle, FileAccess.Write, 1);

			string jobFile = System.IO.Path.GetTempFileName();
			var job = new StringBuilder();
			job.Append('=').Append(_StartInfo.Executable).Append('\n');
			job.Append('@').Append(_StartInfo.WorkingDirectory ?? System.Environment.CurrentDirectory).Append('\n');
			foreach (var arg in _StartInfo.Arguments)
				job.Append('+').Append(arg).Append('\n');
			var env = new Dictionary<string, string>(_StartInfo.Environment) { ["TERM"] = "xterm" };
			foreach (var kv in env)
				job.Append('%').Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
			File.WriteAllText(jobFile, job.ToString());

			// The helper is this application: its executable, or "dotnet app.dll" when it runs
			// through the dotnet host.
			var psi = new ProcessStartInfo { UseShellExecute = false };
			string self = System.Environment.ProcessPath;
			if (System.IO.Path.GetFileNameWithoutExtension(self) == "dotnet")
			{
				psi.FileName = self;
				psi.ArgumentList.Add(Assembly.GetEntryAssembly().Location);
			}
			else
				psi.FileName = self;
			psi.ArgumentList.Add("--ptyexec");
			psi.ArgumentList.Add(_Slave.ToString());
			psi.ArgumentList.Add(jobFile);
			_Helper = Process.Start(psi);
			// The slave stays open in the helper; the parent's copy would keep the terminal alive
			// after the program ends.
			close(_Slave);
			_Slave = -1;
		}

		public override void Resize(int columns, int rows)
		{
			if (_Master < 0 || columns <= 0 || rows <= 0)
				return;
			var size = new WinSize { Rows = (ushort)rows, Columns = (ushort)columns };
			ioctl(_Master, TIOCSWINSZ, ref size);
		}

		public override bool WaitForExit(int timeout) => _Helper?.WaitForExit(timeout) ?? true;

		public override int ExitCode => _Helper?.ExitCode ?? -1;

		public override void Dispose()
		{
			try
			{
				if (_Helper != null && !_Helper.HasExited)
					_Helper.Kill(true);
			}
			catch (InvalidOperationException)
			{
			}
			_Read?.Dispose();
			_Write?.Dispose();
			if (_Slave >= 0)
				close(_Slave);
			if (_Master >= 0)
				close(_Master);
			_Master = _Slave = -1;
			_Helper?.Dispose();
		}
	}

	/// <summary>
	/// The program with redirected standard streams: its output and error are merged into one
	/// stream in the order they arrive.
	/// </summary>
	class PipeProcess : PtyProcess
	{
		readonly PtyStartInfo _StartInfo;
		readonly MergedStream _Output = new MergedStream();
		Process _Process;

		public PipeProcess(PtyStartInfo startInfo)
		{
			_StartInfo = startInfo;
		}

		public override Stream InputStream => _Output;
		public override Stream OutputStream => _Process.StandardInput.BaseStream;

		public override void Start()
		{
			var psi = new ProcessStartInfo(_StartInfo.Executable)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = _StartInfo.WorkingDirectory ?? "",
			};
			foreach (var arg in _StartInfo.Arguments)
				psi.ArgumentList.Add(arg);
			foreach (var kv in _StartInfo.Environment)
				psi.Environment[kv.Key] = kv.Value;
			_Process = Process.Start(psi);
			int open = 2;
			void Pump(Stream source)
			{
				var buffer = new byte[4096];
				int done;
				try
				{
					while ((done = source.Read(buffer, 0, buffer.Length)) > 0)
						_Output.Add(buffer, done);
				}
				catch (IOException)
				{
				}
				if (Interlocked.Decrement(ref open) == 0)
					_Output.Complete();
			}
			new Thread(() => Pump(_Process.StandardOutput.BaseStream)) { IsBackground = true }.Start();
			new Thread(() => Pump(_Process.StandardError.BaseStream)) { IsBackground = true }.Start();
		}

		public override void Resize(int columns, int rows)
		{
			// Pipes have no size.
		}

		public override bool WaitForExit(int timeout) => _Process.WaitForExit(timeout);

		public override int ExitCode => _Process.ExitCode;

		public override void Dispose()
		{
			try
			{
				if (!_Process.HasExited)
					_Process.Kill(true);
			}
			catch (InvalidOperationException)
			{
			}
			_Process.Dispose();
			_Output.Complete();
		}
	}

	/// <summary>A read-only stream fed with chunks from other threads; reading ends once it is completed and drained.</summary>
	class MergedStream : Stream
	{
		readonly BlockingCollection<byte[]> _Chunks = new BlockingCollection<byte[]>();
		byte[] _Current;
		int _Offset;

		public void Add(byte[] buffer, int count)
		{
			var copy = new byte[count];
			Array.Copy(buffer, copy, count);
			try
			{
				_Chunks.Add(copy);
			}
			catch (InvalidOperationException)
			{
			}
		}

		public void Complete() => _Chunks.CompleteAdding();

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (_Current == null || _Offset >= _Current.Length)
			{
				if (!_Chunks.TryTake(out _Current, Timeout.Infinite))
					return 0;
				_Offset = 0;
			}
			int done = Math.Min(count, _Current.Length - _Offset);
			Array.Copy(_Current, _Offset, buffer, offset, done);
			_Offset += done;
			return done;
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	}
}

/// <summary>Turns UTF-8 bytes read in chunks into text; a character split between chunks is kept for the next one.</summary>
public class ChunkDecoder
{
	readonly Decoder _Decoder = Encoding.UTF8.GetDecoder();

	public string Decode(byte[] buffer, int offset, int count)
	{
		var chars = new char[_Decoder.GetCharCount(buffer, offset, count)];
		int done = _Decoder.GetChars(buffer, offset, count, chars, 0);
		return new string(chars, 0, done);
	}
}

/// <summary>Runs queued actions one after another on a thread of its own.</summary>
public class WorkQueue : IDisposable
{
	readonly BlockingCollection<Action> _Actions = new BlockingCollection<Action>();

	public WorkQueue()
	{
		new Thread(Run) { IsBackground = true, Name = "WorkQueue" }.Start();
	}

	void Run()
	{
		foreach (var action in _Actions.GetConsumingEnumerable())
		{
			try
			{
				action();
			}
			catch (Exception)
			{
				// A failed action (e.g. a write to a process that exited) does not stop the queue.
			}
		}
	}

	public void Enqueue(Action action)
	{
		try
		{
			_Actions.Add(action);
		}
		catch (InvalidOperationException)
		{
		}
	}

	public void Dispose() => _Actions.CompleteAdding();
}

/// <summary>
/// Runs an action on the UI dispatcher no more often than every interval: triggers that come in
/// between are merged into one run at the end of the interval.
/// </summary>
public class ActionThrottle
{
	/// <summary>
	/// Counts requests and lets at most a number of them through per time window; GetDispatchCount
	/// tells how many requests there were in all.
	/// </summary>
	public class Counter
	{
		DateTime _WindowStart;
		int _PerformedInWindow, _Requests, _SkippedSinceLast;

		public bool TryPerformAction(int windowMilliseconds, int maxPerWindow, out int skipped)
		{
			_Requests++;
			var now = DateTime.Now;
			if ((now - _WindowStart).TotalMilliseconds >= windowMilliseconds)
			{
				_WindowStart = now;
				_PerformedInWindow = 0;
			}
			if (_PerformedInWindow < maxPerWindow)
			{
				_PerformedInWindow++;
				skipped = _SkippedSinceLast;
				_SkippedSinceLast = 0;
				return true;
			}
			_SkippedSinceLast++;
			skipped = 0;
			return false;
		}

		public int GetDispatchCount() => _Requests;
	}

	readonly UiDispatcher _Dispatcher;
	readonly int _Interval, _MinDelay;
	readonly Action _Action;
	readonly object _Lock = new object();
	readonly Timer _Timer;
	DateTime _LastRun;
	bool _Pending;

	public ActionThrottle(UiDispatcher dispatcher, int intervalMilliseconds, int minDelayMilliseconds, Action action)
	{
		_Dispatcher = dispatcher;
		_Interval = intervalMilliseconds;
		_MinDelay = minDelayMilliseconds;
		_Action = action;
		_Timer = new Timer(_ => Run());
	}

	/// <summary>Asks for a run: at once when immediate, else when the interval since the last run has passed.</summary>
	public void Trigger(bool immediate)
	{
		lock (_Lock)
		{
			if (immediate)
			{
				_Timer.Change(Timeout.Infinite, Timeout.Infinite);
				_Pending = true;
				Run();
				return;
			}
			if (_Pending)
				return;
			_Pending = true;
			var wait = Math.Max(_MinDelay, _Interval - (int)(DateTime.Now - _LastRun).TotalMilliseconds);
			_Timer.Change(wait, Timeout.Infinite);
		}
	}

	void Run()
	{
		lock (_Lock)
		{
			if (!_Pending)
				return;
			_Pending = false;
			_LastRun = DateTime.Now;
		}
		if (_Dispatcher == null)
			_Action();
		else
			_Dispatcher.Async(_Action, DispatchPriority.Normal);
	}
}
