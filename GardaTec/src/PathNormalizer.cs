using System;
using System.IO;

/// <summary>
/// Full and relative paths in the forms that the IDE's path modes use: Normalize gives a full path
/// with '/' separators (PathMode.Normalized); RelativeFromAbsoluteWindows gives a Windows relative
/// path.
/// </summary>
public static class PathNormalizer
{
	public static string Normalize(string path) => Path.GetFullPath(path).Replace('\\', '/');

	/// <summary>
	/// The path of fullPath relative to baseDirectory with '\' separators and ".." for each level
	/// that has to be left: "C:\p\src\a.c" from "C:\p\inc" gives "..\src\a.c". Paths on different
	/// drives have nothing in common, so the result leaves every level of the base.
	/// </summary>
	public static string RelativeFromAbsoluteWindows(string baseDirectory, string fullPath, bool caseSensitive)
		=> Dravidor.Core.Tools.FileNameHelper.RelativeFromAbsoluteUnix(baseDirectory, fullPath, caseSensitive).Replace('/', '\\');
}
