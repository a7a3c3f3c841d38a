using System;
using System.Collections.Generic;

namespace Dravidor.Core.Tools
{
	/// <summary>
	/// Splits and joins path strings without touching the file system. Both '/' and '\' count as
	/// separators, so the same helpers serve Windows paths, Unix paths and URLs.
	/// </summary>
	public static class FileNameHelper
	{
		static readonly char[] Separators = { '/', '\\' };

		static int LastSeparator(string path) => path?.TrimEnd(Separators).LastIndexOfAny(Separators) ?? -1;

		/// <summary>The last component: "a/b/c.txt" gives "c.txt", "a/b/" gives "b".</summary>
		public static string GetLastComponent(string path)
		{
			if (path == null)
				return null;
			string trimmed = path.TrimEnd(Separators);
			return trimmed.Substring(LastSeparator(trimmed) + 1);
		}

		public static string GetFileName(string path)
		{
			if (path == null)
				return null;
			// A URL's query or fragment is not part of the file name.
			int query = path.IndexOfAny(new[] { '?', '#' });
			if (query >= 0 && path.Contains("://"))
				path = path.Substring(0, query);
			return path.Substring(path.LastIndexOfAny(Separators) + 1);
		}

		public static string FileNameFromPath(string path) => GetLastComponent(path);

		/// <summary>The folder part: "a/b/c.txt" gives "a/b"; a bare name gives "".</summary>
		public static string GetDirectoryName(string path)
		{
			if (path == null)
				return null;
			string trimmed = path.TrimEnd(Separators);
			int idx = LastSeparator(trimmed);
			if (idx < 0)
				return "";
			// The root keeps its separator, so "/a" gives "/".
			return idx == 0 ? trimmed.Substring(0, 1) : trimmed.Substring(0, idx);
		}

		public static string ParentFolderFromPath(string path) => GetDirectoryName(path);
		public static string GoUp(string path) => GetDirectoryName(path);

		/// <summary>The extension with its dot (".c"), or "" when the name has none.</summary>
		public static string GetExtension(string path)
		{
			string name = GetFileName(path) ?? "";
			int dot = name.LastIndexOf('.');
			return dot <= 0 ? "" : name.Substring(dot);
		}

		public static string GetFileNameWithoutExtension(string path)
		{
			string name = GetFileName(path);
			if (name == null)
				return null;
			int dot = name.LastIndexOf('.');
			return dot <= 0 ? name : name.Substring(0, dot);
		}

		/// <summary>
		/// The path of fullPath relative to baseDirectory, with '/' separators and ".." for each
		/// level that has to be left: "/p/src/a.c" from "/p/inc" gives "../src/a.c".
		/// </summary>
		public static string RelativeFromAbsoluteUnix(string baseDirectory, string fullPath, bool caseSensitive)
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
			return string.Join("/", result);
		}
	}
}
