using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DravidorDevTools.Documents;

/// <summary>
/// Path helpers that work on paths of any target: Windows ("C:\src") and POSIX ("/src") paths
/// alike, whatever the platform the IDE runs on.
/// </summary>
public static class NameSanitizer
{
	public enum PathRelation
	{
		/// <summary>Only a path inside the base directory has a relative form.</summary>
		Relative,
		/// <summary>A path outside the base directory is reached with "..".</summary>
		AllowOutOfTree,
		/// <summary>A path outside the base directory is given in full.</summary>
		FullPath,
	}

	static readonly char[] Separators = { '/', '\\' };

	public static bool IsAbsolutePath(string path)
		=> !string.IsNullOrEmpty(path) && (path[0] == '/' || path[0] == '\\' || (path.Length > 1 && path[1] == ':' && char.IsLetter(path[0])));

	/// <summary>
	/// True for text that can name a file: not empty, and without characters that no path holds.
	/// </summary>
	public static bool IsValidPath(string path)
		=> !string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0 && !path.Any(char.IsControl);

	static char SeparatorFor(string path, PathSemanticsFlags flags)
		=> (flags & PathSemanticsFlags.ForwardSlashes) != 0 || path.IndexOf('\\') < 0 ? '/' : '\\';

	/// <summary>
	/// The root of an absolute path ("/", "C:\", "\\") and its other components.
	/// </summary>
	static string SplitRoot(string path, out List<string> components)
	{
		string root = "";
		if (path.Length > 1 && path[1] == ':')
			root = path.Substring(0, 2);
		int i = root.Length;
		while (i < path.Length && (path[i] == '/' || path[i] == '\\'))
			i++;
		root += path.Substring(root.Length, i - root.Length);
		components = path.Substring(i).Split(Separators, StringSplitOptions.RemoveEmptyEntries).ToList();
		return root;
	}

	static List<string> Collapse(List<string> components)
	{
		var result = new List<string>();
		foreach (var c in components)
		{
			if (c == ".")
				continue;
			if (c == ".." && result.Count > 0 && result[result.Count - 1] != "..")
				result.RemoveAt(result.Count - 1);
			else
				result.Add(c);
		}
		return result;
	}

	static string Join(string root, IEnumerable<string> components, char separator)
		=> root.Replace('\\', separator).Replace('/', separator) + string.Join(separator, components);

	/// <summary>
	/// Joins a relative path to a directory; an absolute path stands as it is. The "." and ".."
	/// components are resolved when the flags say so.
	/// </summary>
	public static string JoinPaths(string directory, string path, PathSemanticsFlags flags)
	{
		string full = IsAbsolutePath(path) || string.IsNullOrEmpty(directory) ? path : directory.TrimEnd(Separators) + "/" + path;
		string root = SplitRoot(full, out var components);
		if ((flags & PathSemanticsFlags.CollapseDots) != 0)
			components = Collapse(components);
		return Join(root, components, SeparatorFor(directory ?? path, flags));
	}

	/// <summary>
	/// The absolute form of a path relative to a directory, with "." and ".." resolved.
	/// </summary>
	public static string Norm2AbsPath(string directory, string relativePath)
		=> JoinPaths(directory, relativePath, PathSemanticsFlags.CollapseDots);

	static bool ComponentsEqual(string a, string b, PathSemanticsFlags flags)
		=> string.Equals(a, b, (flags & PathSemanticsFlags.CaseInsensitive) != 0 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

	/// <summary>
	/// The path relative to the base directory ("." for the directory itself). A path outside it
	/// is reached with ".." for AllowOutOfTree (unless it is on another root), given in full for
	/// FullPath, and has no relative form (null) for Relative.
	/// </summary>
	public static string GetRelativePath(string baseDirectory, string path, PathRelation relation, PathSemanticsFlags flags)
		=> MakeRelative(baseDirectory, path, relation, flags, false);

	/// <summary>
	/// As GetRelativePath, but only a path inside the base directory gets a relative form, written
	/// "./sub/file" with PreferSubordinatesWithDot.
	/// </summary>
	public static string GetRelativePathIfSubordinate(string baseDirectory, string path, PathRelation relation, PathSemanticsFlags flags)
		=> MakeRelative(baseDirectory, path, relation == PathRelation.AllowOutOfTree ? PathRelation.Relative : relation, flags, true);

	static string MakeRelative(string baseDirectory, string path, PathRelation relation, PathSemanticsFlags flags, bool markSubordinates)
	{
		if (string.IsNullOrEmpty(baseDirectory) || string.IsNullOrEmpty(path))
			return null;
		char separator = SeparatorFor(path, flags);
		string baseRoot = SplitRoot(baseDirectory, out var baseParts);
		string root = SplitRoot(path, out var parts);
		baseParts = Collapse(baseParts);
		parts = Collapse(parts);
		string fullPath = Join(root, parts, separator);
		if (!ComponentsEqual(baseRoot.Replace('\\', '/'), root.Replace('\\', '/'), flags | PathSemanticsFlags.CaseInsensitive))
			return relation == PathRelation.FullPath ? fullPath : null;

		int common = 0;
		while (common < baseParts.Count && common < parts.Count && ComponentsEqual(baseParts[common], parts[common], flags))
			common++;

		if (common == baseParts.Count)
		{
			var rest = parts.Skip(common).ToList();
			if (rest.Count == 0)
				return ".";
			string relative = string.Join(separator, rest);
			return markSubordinates && (flags & PathSemanticsFlags.PreferSubordinatesWithDot) != 0 ? "." + separator + relative : relative;
		}

		switch (relation)
		{
			case PathRelation.AllowOutOfTree:
				return string.Join(separator, Enumerable.Repeat("..", baseParts.Count - common).Concat(parts.Skip(common)));
			case PathRelation.FullPath:
				return fullPath;
			default:
				return null;
		}
	}

	/// <summary>
	/// True when the path lies inside the directory (at any depth).
	/// </summary>
	public static bool IsInsideDirectory(string path, string directory, PathSemanticsFlags flags)
	{
		var relative = MakeRelative(directory, path, PathRelation.Relative, flags & ~PathSemanticsFlags.PreferSubordinatesWithDot, false);
		return relative != null && relative != ".";
	}

	/// <summary>The extension of the last component, with its dot (".c"), or "" when it has none.</summary>
	public static string GetExtension(string path) => Dravidor.Core.Tools.FileNameHelper.GetExtension(path);

	/// <summary>The path without the extension of its last component: "src/a.c" gives "src/a".</summary>
	public static string GetPathWithoutExtension(string path) => path.Substring(0, path.Length - GetExtension(path).Length);

	/// <summary>The last component: "a/b/c.txt" gives "c.txt", "a/b/" gives "b".</summary>
	public static string GetLastComponent(string path) => Dravidor.Core.Tools.FileNameHelper.GetLastComponent(path);

	/// <summary>The file name without its extension ("src/main.c" gives "main"); "" for no name.</summary>
	public static string GetBaseName(string path) => Dravidor.Core.Tools.FileNameHelper.GetFileNameWithoutExtension(path) ?? "";

	/// <summary>The name of a workspace or project to show in a title: the last component of its path without the extension; null for no path.</summary>
	public static string GetDisplayName(string path) => string.IsNullOrEmpty(path) ? null : GetBaseName(path.TrimEnd(Separators));

	/// <summary>
	/// The name that a file placed in the folder takes after the folder: its last component
	/// ("C:\plinky" gives "blinky", to which the caller appends its extension).
	/// </summary>
	public static string GetNoncollidingPathWithSameExtension(string folderPath) => GetLastComponent(folderPath);

	/// <summary>True for a path of the file system (an absolute, valid path), as opposed to a virtual document's name.</summary>
	public static bool IsSupportedFile(string path) => IsValidPath(path) && IsAbsolutePath(path);

	/// <summary>True for a file system path that names a file existing on this machine.</summary>
	public static bool IsKnownPath(string path) => IsSupportedFile(path) && File.Exists(path);

	/// <summary>
	/// A name that any file system takes as one file name, made from a path: characters that no
	/// file name holds (separators and ':' among them) become '_'; null when nothing is left.
	/// </summary>
	public static string MakeSafeFileName(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
			return null;
		var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
		string name = new string(path.Trim().TrimEnd(Separators).Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim('_', '.', ' ');
		return name.Length == 0 ? null : name;
	}

	/// <summary>
	/// A CMake target name made into an identifier (for the variables named after the target):
	/// every character other than a letter, digit or '_' becomes '_', and a leading digit gets a '_' before it.
	/// </summary>
	public static string CMakeNameToIdentifier(string name)
	{
		string id = new string((name ?? "").Select(c => char.IsAsciiLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
		return id.Length > 0 && char.IsDigit(id[0]) ? "_" + id : id;
	}
}
