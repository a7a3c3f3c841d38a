using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Dravidor.Core;

/// <summary>
/// A running <c>gdb --interpreter=mi</c>: sends numbered commands and waits for their result
/// records, hands the asynchronous records (stops, breakpoint changes, output) to a handler on the
/// reading thread, and keeps both directions in the session's log.
/// </summary>
internal class GdbConnection : IDisposable
{
	/// <summary>How long a command may take when the caller gives no deadline.</summary>
	const int DefaultTimeout = 30000;

	readonly Process _Process;
	readonly Thread _Reader;
	readonly Dictionary<int, PendingCommand> _Pending = new Dictionary<int, PendingCommand>();
	readonly Action<MiRecord> _AsyncHandler;
	readonly Action _Exited;
	int _NextToken;
	bool _HasExited;

	public readonly SimpleNamedLog Log = new SimpleNamedLog("GDB session");

	/// <summary>Starts gdb in the folder the program runs in; exited is called once, when gdb's output ends.</summary>
	public GdbConnection(string workingDirectory, Action<MiRecord> asyncHandler, Action exited)
	{
		_AsyncHandler = asyncHandler;
		_Exited = exited;
		var info = new ProcessStartInfo("gdb")
		{
			WorkingDirectory = workingDirectory,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			StandardOutputEncoding = Encoding.UTF8,
		};
		foreach (string arg in new[] { "-q", "-nx", "-iex", "set debuginfod enabled off", "--interpreter=mi" })
			info.ArgumentList.Add(arg);
		_Process = Process.Start(info);
		_Process.ErrorDataReceived += (s, e) =>
		{
			if (e.Data != null)
				Log.Add("stderr: " + e.Data);
		};
		_Process.BeginErrorReadLine();
		_Reader = new Thread(ReadOutput) { IsBackground = true, Name = "GDB output" };
		_Reader.Start();
	}

	public bool HasExited => _HasExited;

	/// <summary>
	/// Runs an MI command and returns the results of its ^done or ^running record. An ^error record
	/// throws with gdb's message; a cancelled wait, a passed deadline or gdb's exit throw too.
	/// </summary>
	public MiTuple Run(string command, WaitParameters status = default(WaitParameters))
	{
		var pending = new PendingCommand();
		int token;
		lock (_Pending)
		{
			if (_HasExited)
				throw new Exception("GDB is no longer running");
			token = ++_NextToken;
			_Pending[token] = pending;
			Log.Add("> " + token + command);
			_Process.StandardInput.WriteLine(token + command);
			_Process.StandardInput.Flush();
		}

		int timeout = status.Deadline == default(DateTime) ? DefaultTimeout : (int)Math.Max(0, (status.Deadline - DateTime.Now).TotalMilliseconds);
		var handles = status.CancelHandle == null ? new WaitHandle[] { pending.Done } : new WaitHandle[] { pending.Done, status.CancelHandle };
		int signalled = WaitHandle.WaitAny(handles, timeout);
		lock (_Pending)
			_Pending.Remove(token);
		if (signalled == WaitHandle.WaitTimeout)
			throw new TimeoutException("GDB did not answer " + command);
		if (signalled == 1 && !pending.Done.WaitOne(0))
			throw new OperationCanceledException();

		MiRecord result = pending.Result;
		if (result == null)
			throw new Exception("GDB exited while running " + command);
		if (result.Class == "error")
			throw new Exception(result.Results.Text("msg") ?? "GDB could not run " + command);
		return result.Results;
	}

	/// <summary>Asks gdb to exit (which ends the program it started), and kills it if it has not exited within a few seconds.</summary>
	public void Close()
	{
		try
		{
			lock (_Pending)
			{
				if (!_HasExited)
				{
					_Process.StandardInput.WriteLine("-gdb-exit");
					_Process.StandardInput.Flush();
				}
			}
		}
		catch (IOException)
		{
		}
		if (!_Process.WaitForExit(3000))
			_Process.Kill(true);
		_Process.WaitForExit();
		_Reader.Join(3000);
	}

	public void Dispose()
	{
		Close();
		_Process.Dispose();
	}

	void ReadOutput()
	{
		try
		{
			string line;
			while ((line = _Process.StandardOutput.ReadLine()) != null)
			{
				if (line.StartsWith("(gdb)"))
					continue;
				Log.Add(line);
				MiRecord record = MiRecord.Parse(line);
				if (record == null)
					continue;
				if (record.Kind == '^' && record.Token.HasValue)
				{
					lock (_Pending)
					{
						if (_Pending.TryGetValue(record.Token.Value, out var pending))
						{
							pending.Result = record;
							pending.Done.Set();
						}
					}
				}
				else
				{
					try
					{
						_AsyncHandler(record);
					}
					catch (Exception ex)
					{
						Log.Add("error: " + ex.Message);
					}
				}
			}
		}
		catch (Exception ex)
		{
			Log.Add("error: " + ex.Message);
		}

		lock (_Pending)
		{
			_HasExited = true;
			// Commands still waiting end now, with no result.
			foreach (var pending in _Pending.Values)
				pending.Done.Set();
		}
		_Exited();
	}

	class PendingCommand
	{
		public readonly ManualResetEvent Done = new ManualResetEvent(false);
		public MiRecord Result;
	}
}

/// <summary>
/// One line of gdb's machine interface: a result (^) or an asynchronous record (* or =) with its
/// values.
/// </summary>
internal class MiRecord
{
	public readonly char Kind;
	public readonly int? Token;
	public readonly string Class;
	public readonly MiTuple Results;

	MiRecord(char kind, int? token, string recordClass, MiTuple results)
	{
		Kind = kind;
		Token = token;
		Class = recordClass;
		Results = results;
	}

	/// <summary>The record of a line, or null when the line is none (gdb's text in a stream record, the program's own output).</summary>
	public static MiRecord Parse(string line)
	{
		try
		{
			int i = 0;
			while (i < line.Length && char.IsDigit(line[i]))
				i++;
			int? token = i > 0 ? int.Parse(line.Substring(0, i), CultureInfo.InvariantCulture) : null;
			if (i >= line.Length)
				return null;
			char kind = line[i++];
			if (kind != '^' && kind != '*' && kind != '=' && kind != '+')
				return null;
			int start = i;
			while (i < line.Length && line[i] != ',')
				i++;
			var results = new MiTuple();
			string recordClass = line.Substring(start, i - start);
			while (i < line.Length && line[i] == ',')
			{
				i++;
				results.Add(ParseResult(line, ref i));
			}
			return new MiRecord(kind, token, recordClass, results);
		}
		catch (IndexOutOfRangeException)
		{
			return null;
		}
	}

	static KeyValuePair<string, object> ParseResult(string s, ref int i)
	{
		int start = i;
		while (s[i] != '=')
			i++;
		string name = s.Substring(start, i - start);
		i++;
		return new KeyValuePair<string, object>(name, ParseValue(s, ref i));
	}

	/// <summary>A c-string, a tuple {name=value,...} or a list [value,...] / [name=value,...] (the names of a list are dropped).</summary>
	static object ParseValue(string s, ref int i)
	{
		if (s[i] == '"')
			return ParseString(s, ref i);
		bool isTuple = s[i] == '{';
		char close = isTuple ? '}' : ']';
		i++;
		var tuple = new MiTuple();
		var list = new List<object>();
		while (s[i] != close)
		{
			if (s[i] == ',')
			{
				i++;
				continue;
			}
			if (s[i] == '"' || s[i] == '{' || s[i] == '[')
				list.Add(ParseValue(s, ref i));
			else
			{
				var result = ParseResult(s, ref i);
				tuple.Add(result);
				list.Add(result.Value);
			}
		}
		i++;
		return isTuple ? tuple : list;
	}

	/// <summary>Reads a C string; gdb writes bytes outside ASCII as octal escapes of their UTF-8 form.</summary>
	static string ParseString(string s, ref int i)
	{
		var bytes = new List<byte>();
		i++;
		while (s[i] != '"')
		{
			char c = s[i++];
			if (c != '\\')
			{
				bytes.AddRange(Encoding.UTF8.GetBytes(c.ToString()));
				continue;
			}
			c = s[i++];
			if (c >= '0' && c <= '7')
			{
				int value = c - '0';
				for (int n = 0; n < 2 && s[i] >= '0' && s[i] <= '7'; n++)
					value = value * 8 + (s[i++] - '0');
				bytes.Add((byte)value);
				continue;
			}
			bytes.Add((byte)(c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c));
		}
		i++;
		return Encoding.UTF8.GetString(bytes.ToArray());
	}
}

/// <summary>The named values of a record or of a tuple, in gdb's order; a name may repeat.</summary>
internal class MiTuple : List<KeyValuePair<string, object>>
{
	public object Get(string name)
	{
		foreach (var pair in this)
			if (pair.Key == name)
				return pair.Value;
		return null;
	}

	public string Text(string name) => Get(name) as string;

	public MiTuple Tuple(string name) => Get(name) as MiTuple;

	public List<object> List(string name) => Get(name) as List<object> ?? new List<object>();

	public int? Int(string name) => int.TryParse(Text(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;

	/// <summary>A hexadecimal address such as "0x0000555555555147"; null for "&lt;PENDING&gt;" and the like.</summary>
	public ulong? Address(string name) => ParseAddress(Text(name));

	public static ulong? ParseAddress(string text)
	{
		if (text == null || !text.StartsWith("0x"))
			return null;
		int end = 2;
		while (end < text.Length && Uri.IsHexDigit(text[end]))
			end++;
		return ulong.TryParse(text.Substring(2, end - 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong value) ? value : null;
	}
}
