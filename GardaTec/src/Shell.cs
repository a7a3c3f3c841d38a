using System.Collections.Generic;
using System.IO;

/// <summary>
/// Lists folders the way the Windows shell's find calls do: each entry with its name and
/// attributes, the folder's own "." and ".." entries included.
/// </summary>
public sealed class Shell
{
	public static readonly Shell Instance = new Shell();

	public IEnumerable<FindData> RunDirCommand(string path, bool recursive)
	{
		yield return new FindData(".", FileAttributes.Directory);
		yield return new FindData("..", FileAttributes.Directory);
		var folder = new DirectoryInfo(path);
		foreach (var entry in folder.EnumerateFileSystemInfos("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
			yield return new FindData(Path.GetRelativePath(folder.FullName, entry.FullName), entry.Attributes);
	}
}

/// <summary>An entry of a folder listing: its name (relative to the folder listed) and attributes.</summary>
public struct FindData
{
	public readonly string FileName;
	public readonly FileAttributes Attributes;

	public FindData(string fileName, FileAttributes attributes)
	{
		FileName = fileName;
		Attributes = attributes;
	}

	public bool HasAttributes(FileAttributes attributes) => (Attributes & attributes) == attributes;
}

/// <summary>Paths in the form the shell's find calls take.</summary>
public static class ShellPath
{
	const string LongPathPrefix = @"\\?\";

	/// <summary>The full path with the prefix that lifts the length limit of Windows paths ("\\?\C:\..." or "\\?\UNC\server\...").</summary>
	public static string ToShellPath(string path)
	{
		if (path.StartsWith(LongPathPrefix))
			return path;
		string full = Path.GetFullPath(path);
		return full.StartsWith(@"\\") ? LongPathPrefix + "UNC" + full.Substring(1) : LongPathPrefix + full;
	}
}
