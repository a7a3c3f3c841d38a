using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Decides which files and folders of a folder project are shown, from gitignore-style entries
/// (the project's own filter entries, then the lines of its external ignore file): '*' and '?'
/// match within a name, '**' across folders, '[...]' a set of characters; a pattern with a '/'
/// (other than a trailing one) is anchored at the project folder, any other pattern matches a
/// name at any depth. The last entry that matches a path decides: Hide hides it, Show shows it
/// again. Matching follows the case sensitivity of the project path.
/// </summary>
public class VirtualFileFilter
{
	readonly Rule[] _Rules;

	sealed class Rule
	{
		public readonly Regex Regex;
		public readonly FilterAction Action;

		public Rule(Regex regex, FilterAction action)
		{
			Regex = regex;
			Action = action;
		}
	}

	public VirtualFileFilter(ProjectFilterModel.FilterEntry[] entries, bool ignoreCase)
	{
		var options = RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
		_Rules = (entries ?? Array.Empty<ProjectFilterModel.FilterEntry>())
			.Where(e => !string.IsNullOrWhiteSpace(e.Pattern))
			.Select(e => new Rule(new Regex(ToRegex(e.Pattern.Trim()), options), e.Action))
			.ToArray();
	}

	public bool IsEmpty => _Rules.Length == 0;

	/// <summary>The filter of the project folder itself.</summary>
	public DirectoryFilter CreateRootFilter() => new DirectoryFilter(this, "");

	/// <summary>True when the path (relative to the project folder, '/'-separated) is hidden.</summary>
	public bool IsExcluded(string relativePath)
	{
		bool excluded = false;
		foreach (var rule in _Rules)
			if (rule.Regex.IsMatch(relativePath))
				excluded = rule.Action == FilterAction.Hide;
		return excluded;
	}

	static string ToRegex(string pattern)
	{
		// A trailing '/' means "a folder"; the filter is asked about names of files and folders
		// alike, so it matches the name either way.
		pattern = pattern.TrimEnd('/');
		bool anchored = pattern.Contains('/');
		pattern = pattern.TrimStart('/');

		var sb = new StringBuilder(anchored ? "^" : "(^|/)");
		for (int i = 0; i < pattern.Length; i++)
		{
			char c = pattern[i];
			if (c == '*')
			{
				if (i + 1 < pattern.Length && pattern[i + 1] == '*')
				{
					// "**/" matches any number of folders (also none), a trailing "**" everything below.
					i++;
					if (i + 1 < pattern.Length && pattern[i + 1] == '/')
					{
						i++;
						sb.Append("(.*/)?");
					}
					else
						sb.Append(".*");
				}
				else
					sb.Append("[^/]*");
			}
			else if (c == '?')
				sb.Append("[^/]");
			else if (c == '[')
			{
				int end = pattern.IndexOf(']', i + 1);
				if (end < 0)
					sb.Append(@"\[");
				else
				{
					var set = pattern.Substring(i + 1, end - i - 1);
					if (set.StartsWith("!"))
						set = "^" + set.Substring(1);
					sb.Append('[').Append(set.Replace(@"\", @"\\")).Append(']');
					i = end;
				}
			}
			else if (c == '\\' && i + 1 < pattern.Length)
				sb.Append(Regex.Escape(pattern[++i].ToString()));
			else
				sb.Append(Regex.Escape(c.ToString()));
		}
		// A match of a folder also covers everything inside it.
		sb.Append("(/.*)?$");
		return sb.ToString();
	}

	/// <summary>The filter as seen from one folder of the project: it answers for the folder's entries.</summary>
	public class DirectoryFilter
	{
		readonly VirtualFileFilter _Owner;
		readonly string _RelativePath;

		internal DirectoryFilter(VirtualFileFilter owner, string relativePath)
		{
			_Owner = owner;
			_RelativePath = relativePath;
		}

		/// <summary>The folder, relative to the project folder ("" for the project folder).</summary>
		public string RelativePath => _RelativePath;

		string PathOf(string name) => _RelativePath.Length == 0 ? name : _RelativePath + "/" + name;

		/// <summary>True when the entry of this folder with the given name is hidden.</summary>
		public bool IsExcluded(string name) => _Owner.IsExcluded(PathOf(name));

		/// <summary>The filter of a subfolder of this folder.</summary>
		public DirectoryFilter GetSubdirectoryFilter(string name) => new DirectoryFilter(_Owner, PathOf(name));
	}
}
