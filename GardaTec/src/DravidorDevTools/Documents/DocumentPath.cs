using System;

namespace DravidorDevTools.Documents
{
	/// <summary>
	/// The path of a document: its full path on the file system that TargetID names (null for the
	/// local one). A default value has no path and is not valid. Paths on other targets may use '/'
	/// while local ones use '\', so both count as separators. The fields are written and read back
	/// with the files that keep paths (saved AI sessions, workspace snapshots).
	/// </summary>
	public struct DocumentPath : IEquatable<DocumentPath>
	{
		public string FullPath;
		public string TargetID;
		/// <summary>
		/// Null leaves the case rule to the platform: paths compare without case on Windows only.
		/// </summary>
		public bool? IsCaseSensitive;

		public DocumentPath(string fullPath, string targetID = null, bool? isCaseSensitive = null)
		{
			FullPath = fullPath;
			TargetID = targetID;
			IsCaseSensitive = isCaseSensitive;
		}

		public bool IsValid => FullPath != null;

		public bool ShouldIgnoreCase => !(IsCaseSensitive ?? !OperatingSystem.IsWindows());

		/// <summary>How NameSanitizer compares this path with others: without case where the path says so.</summary>
		public PathSemanticsFlags SemanticsFlags => ShouldIgnoreCase ? PathSemanticsFlags.CaseInsensitive : PathSemanticsFlags.None;

		static bool IsSeparator(char c) => c == '/' || c == '\\';

		/// <summary>
		/// The index where the last component starts, ignoring trailing separators.
		/// </summary>
		int LastComponentStart(out int end)
		{
			end = FullPath.Length;
			while (end > 1 && IsSeparator(FullPath[end - 1]))
				end--;
			int i = end;
			while (i > 0 && !IsSeparator(FullPath[i - 1]))
				i--;
			return i;
		}

		public string FileName
		{
			get
			{
				if (FullPath == null)
					return null;
				int start = LastComponentStart(out int end);
				return FullPath.Substring(start, end - start);
			}
		}

		/// <summary>
		/// The extension of the file name with its dot (".c"), or "" when the name has none.
		/// </summary>
		public string Extension
		{
			get
			{
				var name = FileName;
				if (name == null)
					return null;
				int dot = name.LastIndexOf('.');
				return dot > 0 ? name.Substring(dot) : "";
			}
		}

		public string NameWithoutExtension
		{
			get
			{
				var name = FileName;
				if (name == null)
					return null;
				int dot = name.LastIndexOf('.');
				return dot > 0 ? name.Substring(0, dot) : name;
			}
		}

		/// <summary>
		/// The folder that holds this path, on the same target. The parent of a root ("/", "C:\")
		/// is the root itself.
		/// </summary>
		public DocumentPath Parent()
		{
			if (FullPath == null)
				return this;
			int start = LastComponentStart(out _);
			if (start == 0)
				return this;
			int end = start;
			// Keeps the separator of a root such as "/" or "C:\".
			while (end > 1 && IsSeparator(FullPath[end - 1]) && !(end == 3 && FullPath[1] == ':'))
				end--;
			return new DocumentPath(FullPath.Substring(0, end), TargetID, IsCaseSensitive);
		}

		/// <summary>
		/// Appends one or more components, joined with the separator this path already uses. An
		/// absolute component replaces the path.
		/// </summary>
		public DocumentPath CombineWithComponent(string component)
		{
			if (FullPath == null || string.IsNullOrEmpty(component))
				return this;
			if (IsSeparator(component[0]) || (component.Length > 1 && component[1] == ':'))
				return new DocumentPath(component, TargetID, IsCaseSensitive);
			char separator = FullPath.IndexOf('\\') >= 0 && FullPath.IndexOf('/') < 0 ? '\\' : '/';
			string path = FullPath.Length > 0 && IsSeparator(FullPath[FullPath.Length - 1]) ? FullPath + component : FullPath + separator + component;
			return new DocumentPath(path, TargetID, IsCaseSensitive);
		}

		/// <summary>
		/// Two paths are equal when they name the same target and the same file: separators are
		/// compared as one, trailing separators are ignored, and so is case where the path says
		/// so.
		/// </summary>
		public bool Equals(DocumentPath other)
		{
			if (TargetID != other.TargetID)
				return false;
			if (FullPath == null || other.FullPath == null)
				return FullPath == other.FullPath;
			var a = Normalize(FullPath);
			var b = Normalize(other.FullPath);
			return string.Equals(a, b, ShouldIgnoreCase || other.ShouldIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
		}

		static string Normalize(string path)
		{
			path = path.Replace('\\', '/');
			return path.Length > 1 ? path.TrimEnd('/') : path;
		}

		public override bool Equals(object obj) => obj is DocumentPath other && Equals(other);

		public override int GetHashCode()
		{
			if (FullPath == null)
				return 0;
			// Without case, so that paths equal under either rule share a hash.
			return StringComparer.OrdinalIgnoreCase.GetHashCode(Normalize(FullPath)) ^ (TargetID?.GetHashCode() ?? 0);
		}

		public static bool operator ==(DocumentPath a, DocumentPath b) => a.Equals(b);
		public static bool operator !=(DocumentPath a, DocumentPath b) => !a.Equals(b);

		public override string ToString() => FullPath;
	}
}
