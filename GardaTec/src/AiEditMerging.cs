using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DravidorDevTools.Documents;
using DravidorDevTools.FileFormats;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Parsing.SemanticOutline.Patcher;

// How the code blocks of an AI reply become suggested edits of the files the model was shown.
// Each snippet sent to the model (a CodeEdit) holds lines of one file and, in ExtraLines, the file
// line each of them comes from (none: the snippet is the whole file). The reply's code blocks are
// matched to the snippets by the file name they carry, and turned into line edits of the files
// (CoarseTextEdit) that the ChangeCollector gathers per file. Lines of the file that the snippet
// left out are never touched.

/// <summary>The language of a snippet, as far as the merging of AI edits is concerned: its own postprocessor, if any.</summary>
public interface ICodeEditLanguage
{
	/// <summary>The postprocessor that merges the replies for snippets of this language, or null to use the generic mergers.</summary>
	IEditPostprocessor GetPostprocessor();
}

/// <summary>A language's own merging of AI replies (e.g. one that replaces whole entities of its outline).</summary>
public interface IEditPostprocessor
{
	/// <summary>
	/// Turns the reply's code blocks for the snippets of <paramref name="input"/> into edits in
	/// <paramref name="changes"/>; with <paramref name="impact"/> (not null when the prompt asked for
	/// the impact of the edits) it also names the symbols the edits changed.
	/// </summary>
	void Process(PostprocessingInput input, ChangeCollector changes, ImpactAnalysisRequest impact);
}

/// <summary>What a language postprocessor gets: its snippets, the step, the reply's code blocks and the scopes of the request.</summary>
public class PostprocessingInput
{
	public PostprocessingInput(CodeEdit[] snippets, int stepIndex, IEnumerable<CodeEdit> edits, PersistentScope[] scopes)
	{
		Snippets = snippets ?? Array.Empty<CodeEdit>();
		StepIndex = stepIndex;
		Edits = edits?.ToArray() ?? Array.Empty<CodeEdit>();
		Scopes = scopes ?? Array.Empty<PersistentScope>();
	}

	public CodeEdit[] Snippets { get; }
	public int StepIndex { get; }
	public CodeEdit[] Edits { get; }
	public PersistentScope[] Scopes { get; }
}

/// <summary>
/// The edits that the merging of an AI reply produced: line edits per existing file, the new files
/// the reply created, and the scopes of the symbols it created.
/// </summary>
public class ChangeCollector
{
	readonly Dictionary<DocumentPath, ChangedFile> _Files = new Dictionary<DocumentPath, ChangedFile>();
	readonly List<ChangedFile> _Order = new List<ChangedFile>();
	readonly Dictionary<string, NewFile> _NewFiles = new Dictionary<string, NewFile>(StringComparer.OrdinalIgnoreCase);
	readonly List<PersistentScope> _CreatedScopes = new List<PersistentScope>();

	/// <summary>The edits of one file, in the file's line numbers before the step.</summary>
	public class ChangedFile
	{
		readonly List<CoarseTextEdit> _Edits = new List<CoarseTextEdit>();

		public ChangedFile(DocumentPath path)
		{
			Path = path;
		}

		public DocumentPath Path { get; }

		/// <summary>False when the edit overlaps one added before (it is then not added).</summary>
		public bool TryAdd(int start, int deleted, string[] lines)
		{
			foreach (var e in _Edits)
				if (Conflicts(start, deleted, e.Start, e.DeletedA))
					return false;
			lines = lines ?? Array.Empty<string>();
			_Edits.Add(new CoarseTextEdit { File = Path, Start = start, DeletedA = deleted, Lines = lines, LineKinds = lines.Select(l => TaggedLineKind.Inserted).ToArray() });
			return true;
		}

		/// <summary>
		/// Two deletions conflict when their lines intersect, two insertions when they are at the
		/// same line, an insertion and a deletion when the insertion falls inside the deleted lines.
		/// </summary>
		static bool Conflicts(int s1, int d1, int s2, int d2)
		{
			if (d1 > 0 && d2 > 0)
				return s1 < s2 + d2 && s2 < s1 + d1;
			if (d1 == 0 && d2 == 0)
				return s1 == s2;
			if (d1 == 0)
				return s1 > s2 && s1 < s2 + d2;
			return s2 > s1 && s2 < s1 + d1;
		}

		public bool HasEdits => _Edits.Count > 0;

		public CoarseTextEdit[] ToEdits() => _Edits.OrderBy(e => e.Start).ToArray();
	}

	/// <summary>A file the reply created: its path as the reply named it (made absolute) and its text.</summary>
	public class NewFile
	{
		public NewFile(NewFileSnippet snippet)
		{
			Snippet = snippet;
		}

		public NewFileSnippet Snippet { get; }
	}

	public record NewFileSnippet(string FilePath, string Text);

	public ChangedFile GetOrAddFile(DocumentPath path)
	{
		if (!_Files.TryGetValue(path, out var file))
		{
			_Files[path] = file = new ChangedFile(path);
			_Order.Add(file);
		}
		return file;
	}

	/// <summary>A later reply for the same new file replaces the earlier one.</summary>
	public void AddNewFile(string fullPath, string text) => _NewFiles[fullPath] = new NewFile(new NewFileSnippet(fullPath, text));

	public void AddCreatedScope(PersistentScope scope) => _CreatedScopes.Add(scope);

	public ChangedFile[] GetChangedFiles() => _Order.Where(f => f.HasEdits).ToArray();

	public NewFile[] GetNewFiles() => _NewFiles.Values.ToArray();

	public PersistentScope[] GetCreatedScopes() => _CreatedScopes.Count == 0 ? null : _CreatedScopes.ToArray();
}

/// <summary>
/// The generic merging (the Simple strategy): each code block of the reply holds the new contents of
/// a snippet it names; the lines that differ from the snippet become edits of its file. A block that
/// names a file none of the snippets is from creates that file.
/// </summary>
public class TextNormalizer
{
	protected readonly CodeEdit[] Snippets;
	protected readonly StructuredEditingContext Context;

	public TextNormalizer(CodeEdit[] snippets, StructuredEditingContext context)
	{
		Snippets = snippets ?? Array.Empty<CodeEdit>();
		Context = context;
	}

	/// <summary>
	/// The form of a file name in which a reply's heading and a snippet's name are compared: no
	/// markdown decoration ('#', '*', '`', a trailing ':'), no surrounding blanks, '/' as separator.
	/// </summary>
	public static string NormalizePath(string path)
	{
		if (path == null)
			return null;
		string s = path.Trim().TrimStart('#').Trim().Trim('*', '`', '"', '\'').TrimEnd(':').Trim().Trim('*', '`');
		return s.Replace('\\', '/');
	}

	public void Apply(int stepIndex, CodeEdit[] edits, ChangeCollector changes)
	{
		foreach (var edit in edits ?? Array.Empty<CodeEdit>())
		{
			if (edit?.Lines == null)
				continue;
			var snippet = FindSnippet(edit);
			if (snippet != null)
			{
				var file = changes.GetOrAddFile(snippet.FilePath);
				foreach (var hunk in TokenDiff.Compare(snippet.Lines ?? Array.Empty<string>(), edit.Lines, StringComparer.Ordinal))
					AddMapped(file, snippet, hunk.OldStart, hunk.OldLength, edit.Lines.Skip(hunk.NewStart).Take(hunk.NewLength).ToArray());
			}
			else
			{
				string path = ResolveNewFilePath(edit);
				if (path != null)
					changes.AddNewFile(path, string.Join("\n", edit.Lines));
			}
		}
	}

	/// <summary>The name a code block gives its file: the file of its EDIT marker, else its heading.</summary>
	protected static string NameOf(CodeEdit edit)
	{
		var meta = edit.EagerMetadata;
		if (!string.IsNullOrEmpty(meta))
		{
			try
			{
				if (JsonParser.Parse(meta) is JSONObject.Dictionary dict && dict.TryGetString("file") is string file)
					return file;
			}
			catch (Exception)
			{
				// A marker that is not JSON leaves the heading as the name.
			}
		}
		return edit.FileName;
	}

	/// <summary>
	/// The snippet a code block is for: the one whose name or path matches the block's name; when the
	/// block names nothing and only one snippet is writable, that one.
	/// </summary>
	protected CodeEdit FindSnippet(CodeEdit edit)
	{
		string name = NormalizePath(NameOf(edit));
		if (string.IsNullOrEmpty(name))
		{
			var writable = Snippets.Where(s => s.Source?.IsWritable == true).ToArray();
			return writable.Length == 1 ? writable[0] : (Snippets.Length == 1 ? Snippets[0] : null);
		}

		// A name given to several snippets (a file sent as a full and a brief part) picks the writable one.
		var matches = Snippets.Where(s => NormalizePath(s.FileName) == name).ToArray();
		if (matches.Length == 0)
			matches = Snippets.Where(s => s.FilePath.IsValid && NormalizePath(s.FilePath.FullPath).EndsWith("/" + name.TrimStart('/'), StringComparison.OrdinalIgnoreCase) || string.Equals(s.FilePath.FileName, name, StringComparison.OrdinalIgnoreCase)).ToArray();
		return matches.FirstOrDefault(s => s.Source?.IsWritable == true) ?? matches.FirstOrDefault();
	}

	/// <summary>The full path of a file a code block creates: its name taken relative to the folder of the first snippet; null when the block names no file.</summary>
	protected string ResolveNewFilePath(CodeEdit edit)
	{
		string name = NormalizePath(NameOf(edit));
		if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(Path.GetExtension(name)) || name.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
			return null;
		if (Path.IsPathRooted(name))
			return name;
		string baseDir = Snippets.Select(s => s.FilePath).Where(p => p.IsValid).Select(p => Path.GetDirectoryName(p.FullPath)).FirstOrDefault();
		return baseDir == null ? null : Path.GetFullPath(Path.Combine(baseDir, name));
	}

	/// <summary>The line of the file that line <paramref name="index"/> of the snippet comes from.</summary>
	protected static int MapLine(CodeEdit snippet, int index) => snippet.ExtraLines == null ? index : snippet.ExtraLines[index];

	/// <summary>
	/// Adds the replacement of <paramref name="count"/> snippet lines from <paramref name="start"/> by
	/// <paramref name="lines"/> as edits of the file. The deleted lines are deleted run by run of
	/// lines adjacent in the file, so lines the snippet left out stay; the new lines go where the
	/// first deleted line was. False when it overlaps an edit made before.
	/// </summary>
	protected static bool AddMapped(ChangeCollector.ChangedFile file, CodeEdit snippet, int start, int count, string[] lines)
	{
		int snippetLength = snippet.Lines?.Length ?? 0;
		int insertAt;
		if (start < snippetLength)
			insertAt = MapLine(snippet, start);
		else if (snippetLength == 0)
			insertAt = 0;
		else
			insertAt = MapLine(snippet, snippetLength - 1) + 1;

		if (count == 0)
			return file.TryAdd(insertAt, 0, lines);

		bool ok = true;
		bool first = true;
		int i = start;
		while (i < start + count)
		{
			int runStart = MapLine(snippet, i);
			int runLength = 1;
			while (i + runLength < start + count && MapLine(snippet, i + runLength) == runStart + runLength)
				runLength++;
			ok &= file.TryAdd(runStart, runLength, first ? lines : Array.Empty<string>());
			first = false;
			i += runLength;
		}
		return ok;
	}
}

/// <summary>
/// The FallbackDiff strategy: each code block of the reply is a diff of a snippet (unified format:
/// "@@ -l,n +l,n @@" hunks of ' ' kept, '-' removed and '+' added lines). A hunk is placed where its
/// kept and removed lines stand in the snippet (the place nearest the line its header names; blanks
/// at line ends and indentation are ignored when no exact match exists). A hunk that cannot be
/// placed, or overlaps another, is rejected and the model is asked for it again.
/// </summary>
public class FallbackDiffMerger : TextNormalizer
{
	static readonly Regex HunkHeader = new Regex(@"^@@ *-(\d+)(?:,(\d+))? *\+(\d+)(?:,(\d+))? *@@");

	public FallbackDiffMerger(CodeEdit[] snippets, StructuredEditingContext context)
		: base(snippets, context)
	{
	}

	protected class Hunk
	{
		public string ID;
		public int HeaderLine = -1;
		public readonly List<string> Old = new List<string>();
		public readonly List<string> New = new List<string>();
	}

	public void Merge(int stepIndex, CodeEdit[] edits, ChangeCollector changes, ref RejectedEdit[] rejectedEdits)
	{
		var rejected = new List<RejectedEdit>(rejectedEdits ?? Array.Empty<RejectedEdit>());
		foreach (var edit in edits ?? Array.Empty<CodeEdit>())
		{
			if (edit?.Lines == null)
				continue;
			string fileName = DiffFileName(edit.Lines) ?? NameOf(edit);
			var hunks = ParseHunks(edit.Lines, NormalizePath(fileName) ?? "");
			if (hunks.Count == 0)
			{
				// A block without hunks holds the whole new text, as with the Simple strategy.
				base.Apply(stepIndex, new[] { edit }, changes);
				continue;
			}

			var snippet = FindSnippet(new CodeEdit { FileName = fileName, EagerMetadata = edit.EagerMetadata });
			if (snippet == null)
			{
				foreach (var h in hunks)
					rejected.Add(new RejectedEdit { EditID = h.ID, Reason = "the diff names a file that was not shown: " + fileName });
				continue;
			}

			var file = changes.GetOrAddFile(snippet.FilePath);
			foreach (var hunk in hunks)
			{
				int at = Locate(snippet, hunk);
				if (at < 0)
				{
					if (!PlaceUnmatched(file, snippet, hunk))
						rejected.Add(new RejectedEdit { EditID = hunk.ID, Reason = "the removed and context lines of the hunk were not found in " + snippet });
					continue;
				}
				if (!AddMapped(file, snippet, at, hunk.Old.Count, hunk.New.ToArray()))
					rejected.Add(new RejectedEdit { EditID = hunk.ID, Reason = "the hunk overlaps another edit of " + snippet });
			}
		}
		rejectedEdits = rejected.Count == 0 ? null : rejected.ToArray();
	}

	/// <summary>What to do with a hunk that cannot be placed; the fallback diff rejects it (false).</summary>
	protected virtual bool PlaceUnmatched(ChangeCollector.ChangedFile file, CodeEdit snippet, Hunk hunk) => false;

	/// <summary>The file a diff names in its "+++" line (without the a/ b/ prefixes), or null.</summary>
	static string DiffFileName(string[] lines)
	{
		foreach (var line in lines)
		{
			if (line.StartsWith("+++ "))
			{
				string name = line.Substring(4).Trim();
				int tab = name.IndexOf('\t');
				if (tab >= 0)
					name = name.Substring(0, tab);
				if (name.StartsWith("b/") || name.StartsWith("a/"))
					name = name.Substring(2);
				return name == "/dev/null" ? null : name;
			}
			if (line.StartsWith("@@"))
				break;
		}
		return null;
	}

	static List<Hunk> ParseHunks(string[] lines, string fileName)
	{
		var hunks = new List<Hunk>();
		Hunk current = null;
		foreach (var line in lines)
		{
			var m = HunkHeader.Match(line);
			if (m.Success || line.StartsWith("@@"))
			{
				current = new Hunk { ID = fileName + "@" + (hunks.Count + 1) };
				if (m.Success)
					current.HeaderLine = int.Parse(m.Groups[1].Value) - 1;
				hunks.Add(current);
				continue;
			}
			if (current == null || line.StartsWith("--- ") || line.StartsWith("+++ ") || line.StartsWith("\\"))
				continue;
			if (line.StartsWith("+"))
				current.New.Add(line.Substring(1));
			else if (line.StartsWith("-"))
				current.Old.Add(line.Substring(1));
			else
			{
				// A kept line; models often drop the leading blank of an empty kept line.
				string text = line.StartsWith(" ") ? line.Substring(1) : line;
				current.Old.Add(text);
				current.New.Add(text);
			}
		}
		return hunks.Where(h => h.Old.Count > 0 || h.New.Count > 0).ToList();
	}

	/// <summary>The snippet line where the hunk's old lines start (nearest the header's line), or -1.</summary>
	static int Locate(CodeEdit snippet, Hunk hunk)
	{
		var lines = snippet.Lines ?? Array.Empty<string>();
		int wanted = hunk.HeaderLine;
		if (wanted >= 0 && snippet.ExtraLines != null)
		{
			// The header counts lines of the file; find the snippet line that shows that file line.
			int idx = Array.FindIndex(snippet.ExtraLines, l => l >= wanted);
			wanted = idx < 0 ? lines.Length : idx;
		}
		if (hunk.Old.Count == 0)
			return wanted >= 0 ? Math.Min(wanted, lines.Length) : lines.Length;

		foreach (var comparer in new Func<string, string, bool>[] { (a, b) => a == b, (a, b) => a.Trim() == b.Trim() })
		{
			int best = -1;
			for (int i = 0; i + hunk.Old.Count <= lines.Length; i++)
			{
				bool match = true;
				for (int k = 0; k < hunk.Old.Count && match; k++)
					match = comparer(lines[i + k], hunk.Old[k]);
				if (match && (best < 0 || wanted >= 0 && Math.Abs(i - wanted) < Math.Abs(best - wanted)))
					best = i;
			}
			if (best >= 0)
				return best;
		}
		return -1;
	}
}

/// <summary>
/// The InteractiveDiff strategy: diffs like FallbackDiff, which the user then merges block by block
/// in the review. A hunk that cannot be placed is not sent back to the model: its added lines are
/// inserted at the line its header names, for the user to keep or drop in the review.
/// </summary>
public class InteractiveDiffMerger : FallbackDiffMerger
{
	public InteractiveDiffMerger(CodeEdit[] snippets, StructuredEditingContext context)
		: base(snippets, context)
	{
	}

	protected override bool PlaceUnmatched(ChangeCollector.ChangedFile file, CodeEdit snippet, Hunk hunk)
	{
		var added = hunk.New.ToArray();
		if (added.Length == 0 || hunk.HeaderLine < 0)
			return false;
		int length = snippet.Lines?.Length ?? 0;
		int at = snippet.ExtraLines == null ? Math.Min(hunk.HeaderLine, length) : Array.FindIndex(snippet.ExtraLines, l => l >= hunk.HeaderLine);
		if (at < 0)
			at = length;
		return AddMapped(file, snippet, at, 0, added);
	}
}
