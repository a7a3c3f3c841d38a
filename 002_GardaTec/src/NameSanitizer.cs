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
}
