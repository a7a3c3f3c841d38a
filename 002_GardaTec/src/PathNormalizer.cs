using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Full and relative paths in the forms that the IDE's path modes use: Normalize gives a full path
/// with '/' separators (PathMode.Normalized); RelativeFromAbsoluteWindows gives a Windows relative
/// path.
/// </summary>
public static class PathNormalizer
{
	static readonly char[] Separators = { '/', '\\' };

	public static string Normalize(string path) => Path.GetFullPath(path).Replace('\\', '/');

	/// <summary>
	/// The path of fullPath relative to baseDirectory with '\' separators and ".." for each level
	/// that has to be left: "C:\p\src\a.c" from "C:\p\inc" gives "..\src\a.c". Paths on different
	/// drives have nothing in common, so the result leaves every level of the base.
	/// </summary>
	public static string RelativeFromAbsoluteWindows(string baseDirectory, string fullPath, bool caseSensitive)
	{
		var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
		string[] baseParts = (baseDirectory ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries);
		string[] parts = (fullPath ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries);
		int common = 0;
		while (common < baseParts.Length && common < parts.Length && string.Equals(baseParts[common], parts[common], comparison))
			common++;

		var result = new List<string>();
		for (int i = common; i < baseParts.Length; i++)
			result.Add("..");
		for (int i = common; i < parts.Length; i++)
			result.Add(parts[i]);
		return string.Join("\\", result);
	}
}
