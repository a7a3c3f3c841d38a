using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// An object that hangs in the command tree below the IDE's root node (the main workspace).
/// </summary>
public interface ISystematicChild
{
}

/// <summary>
/// How a settings tree is written: everything (Default), only what differs from the defaults
/// (Minimal), with the names of the entries, or with a header.
/// </summary>
public enum SaveMode
{
	Default,
	Minimal,
	Named,
	WithHeader,
}

/// <summary>
/// The name under which a settings class is shown in the settings tree.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DisplayNameAttribute : Attribute
{
	public readonly string Name;

	public DisplayNameAttribute(string name)
	{
		Name = name;
	}
}

/// <summary>
/// Shows a settings class in the settings tree even though it has no display name of its own.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class FallbackSettingsDisplayAttribute : Attribute
{
}

/// <summary>
/// A document that shows the output of a command target when no other window takes it.
/// </summary>
public interface IFallbackOutputHost
{
	void SetOutput(ICommandTarget target);
}

/// <summary>
/// The host that builds and debug sessions run on.
/// </summary>
public interface IRemoteHost
{
}

/// <summary>
/// A session on a host; disposing it ends the session.
/// </summary>
public interface IRemoteHostSession : IDisposable
{
	IRemoteHost Host { get; }
}

/// <summary>
/// This machine as a host: it needs no connection.
/// </summary>
public class LocalHost : IRemoteHost
{
}

/// <summary>
/// The temporary folder of this IDE instance; it is created when its location is set and deleted
/// when it moves or is disposed.
/// </summary>
public class TemporaryDirectory : IDisposable
{
	string _Location;

	public string Location => _Location;

	public void SetLocation(string path)
	{
		if (_Location == path)
			return;
		DeleteCurrent();
		_Location = path;
		if (path != null)
			Directory.CreateDirectory(path);
	}

	void DeleteCurrent()
	{
		try
		{
			if (_Location != null && Directory.Exists(_Location))
				Directory.Delete(_Location, true);
		}
		catch (IOException)
		{
			// A file still in use keeps the folder; the next instance cleans it up.
		}
		catch (UnauthorizedAccessException)
		{
		}
	}

	public void Dispose()
	{
		DeleteCurrent();
		_Location = null;
	}

	/// <summary>
	/// A new file in this folder (the system's temporary folder while no location is set), named
	/// prefix + a unique part + extension; it is deleted when the returned file is disposed.
	/// </summary>
	public TemporaryFile CreateTempFile(string prefix, string extension)
	{
		string directory = _Location ?? Path.GetTempPath();
		Directory.CreateDirectory(directory);
		string path = Path.Combine(directory, prefix + Guid.NewGuid().ToString("N").Substring(0, 8) + extension);
		File.WriteAllBytes(path, Array.Empty<byte>());
		return new TemporaryFile(path);
	}

	/// <summary>
	/// Deletes the folders named prefix + process id (e.g. "tmp.1234") in the directory whose
	/// process is no longer running; those of running instances stay.
	/// </summary>
	public static void CleanupStale(string directory, string prefix)
	{
		if (!Directory.Exists(directory))
			return;
		foreach (var dir in Directory.GetDirectories(directory, prefix + "*"))
		{
			if (!int.TryParse(Path.GetFileName(dir).Substring(prefix.Length), out int pid) || IsRunning(pid))
				continue;
			try
			{
				Directory.Delete(dir, true);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}

	static bool IsRunning(int pid)
	{
		try
		{
			using (var process = Process.GetProcessById(pid))
				return !process.HasExited;
		}
		catch (ArgumentException)
		{
			return false;
		}
	}
}

/// <summary>
/// The context menus of the open documents: built over the document manager, with the log that
/// their commands' failures go to.
/// </summary>
public class ContextMenuModel
{
	public readonly DocumentManager Documents;
	public readonly ChangeListener<PriorityLevel> Log;

	public ContextMenuModel(DocumentManager documents, ChangeListener<PriorityLevel> log)
	{
		Documents = documents;
		Log = log;
	}
}

/// <summary>
/// The commands that act on the edits tracked across all files (the global edit tracker); Reset
/// forgets those edits when the workspace is closed.
/// </summary>
public class GlobalEditCommandSet
{
	public readonly ISourceContextFactory Tracker;

	public GlobalEditCommandSet(ISourceContextFactory tracker)
	{
		Tracker = tracker;
	}

	public void Reset() => Tracker.Reset();
}
