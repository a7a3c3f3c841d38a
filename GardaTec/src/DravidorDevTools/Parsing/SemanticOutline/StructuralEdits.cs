using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;

namespace DravidorDevTools.Parsing.SemanticOutline
{
	/// <summary>
	/// How the code an AI model returns is merged back into the files it came from. The kinds are
	/// chosen by a prompt template (AdvancedPromptTemplate.MergingStrategy, read from XML).
	/// MergingInstructions names the template (EditMergingStrategy) whose instructions tell the model
	/// how to write its reply; null for none.
	/// </summary>
	[XmlInclude(typeof(Simple))]
	[XmlInclude(typeof(AnnotatingSlicer))]
	[XmlInclude(typeof(FallbackDiff))]
	[XmlInclude(typeof(InteractiveDiff))]
	public abstract class CodeMergingStrategy
	{
		public string MergingInstructions;

		/// <summary>The name of the EditMergingStrategy template for this strategy, or null.</summary>
		public string GetMergingStrategyReference() => MergingInstructions;

		/// <summary>The model returns whole entities (functions, types) that replace those of the outline.</summary>
		public class Simple : CodeMergingStrategy
		{
			/// <summary>Read-only (brief) and writable (full) entities of one file are sent as two separate files.</summary>
			public bool SeparateFullAndBriefEntities;
		}

		/// <summary>Like Simple, with the sent code annotated by the AI engine; only while AI is enabled.</summary>
		public class AnnotatingSlicer : CodeMergingStrategy
		{
		}

		/// <summary>The model returns a diff of each file; every file sent is writable.</summary>
		public class FallbackDiff : CodeMergingStrategy
		{
		}

		/// <summary>The model returns diffs that the user merges block by block; every file sent is writable.</summary>
		public class InteractiveDiff : CodeMergingStrategy
		{
		}
	}

	/// <summary>
	/// A line-based edit of a file as an AI step suggests it: from line Start, DeletedA lines are
	/// replaced by the InsertedB lines of Lines (LineKinds tells, per inserted line, what it is). A
	/// DeletedA of int.MaxValue deletes to the end of the file. Saved with the session (XML).
	/// </summary>
	public struct CoarseTextEdit
	{
		public DocumentPath File;
		public int Start;
		public int DeletedA;
		public string[] Lines;
		public TaggedLineKind[] LineKinds;

		[XmlIgnore]
		public int InsertedB => Lines?.Length ?? 0;

		public static CoarseTextEdit ReplaceEntireFile(DocumentPath file, string[] lines) => new CoarseTextEdit { File = file, Start = 0, DeletedA = int.MaxValue, Lines = lines ?? new string[0] };

		public static CoarseTextEdit ReplaceEntireFile(DocumentPath file, string text) => ReplaceEntireFile(file, SplitLines(text));

		internal static string[] SplitLines(string text) => (text ?? "").Replace("\r\n", "\n").Split('\n');

		public override string ToString() => $"{File.FileName}: lines {Start}+{(DeletedA == int.MaxValue ? "all" : DeletedA.ToString())} => {InsertedB} lines";
	}

	/// <summary>
	/// The coarse edits of an AI step, as a structural edit applies them to a document: made to fit
	/// the document's indentation (NormalizeIndentation), then turned into the change set of the document (ToChangeSet).
	/// </summary>
	public class TextEditCollection
	{
		CoarseTextEdit[] _Edits;

		public TextEditCollection(IEnumerable<CoarseTextEdit> edits)
		{
			_Edits = edits?.ToArray() ?? new CoarseTextEdit[0];
		}

		public CoarseTextEdit[] Edits => _Edits;

		/// <summary>
		/// Makes the leading whitespace of the inserted lines follow the document's settings: with
		/// tabs, each run of TabSize spaces at the start becomes a tab; without, each tab becomes
		/// TabSize spaces.
		/// </summary>
		public void NormalizeIndentation(EditingParameters parameters)
		{
			var indentation = parameters?.Indentation;
			if (indentation == null || indentation.TabSize <= 0)
				return;
			_Edits = _Edits.Select(e =>
			{
				e.Lines = e.Lines?.Select(l => Reindent(l, indentation.TabSize, indentation.UseTabs)).ToArray();
				return e;
			}).ToArray();
		}

		static string Reindent(string line, int tabSize, bool useTabs)
		{
			if (string.IsNullOrEmpty(line))
				return line;
			int end = 0, column = 0;
			while (end < line.Length && (line[end] == ' ' || line[end] == '\t'))
			{
				column = line[end] == '\t' ? (column / tabSize + 1) * tabSize : column + 1;
				end++;
			}
			if (end == 0)
				return line;
			string indent = useTabs ? new string('\t', column / tabSize) + new string(' ', column % tabSize) : new string(' ', column);
			return indent + line.Substring(end);
		}

		/// <summary>
		/// The change set that the edits of the file at <paramref name="path"/> (and the edits that
		/// name no file) make to <paramref name="oldText"/>. The edits' line numbers are those of the
		/// old text; they are applied from the last to the first.
		/// </summary>
		public ChangeSet ToChangeSet(string oldText, string path)
		{
			var lines = CoarseTextEdit.SplitLines(oldText).ToList();
			string lineEnding = (oldText ?? "").Contains("\r\n") ? "\r\n" : "\n";
			var edits = _Edits.Where(e => !e.File.IsValid || path == null || string.Equals(e.File.FullPath, path, StringComparison.OrdinalIgnoreCase)).OrderByDescending(e => e.Start);
			foreach (var edit in edits)
			{
				int start = Math.Max(0, Math.Min(edit.Start, lines.Count));
				int deleted = edit.DeletedA == int.MaxValue ? lines.Count - start : Math.Max(0, Math.Min(edit.DeletedA, lines.Count - start));
				lines.RemoveRange(start, deleted);
				lines.InsertRange(start, edit.Lines ?? new string[0]);
			}
			return ChangeSet.Diff(oldText ?? "", string.Join(lineEnding, lines), DiffOptions.Default);
		}
	}

	/// <summary>
	/// The state of a document before an AI step changed it: its undo state, and (when asked for)
	/// its text and its outline, so the step can be reverted and its edits applied against the
	/// outline they were made for.
	/// </summary>
	public struct StructurallyEditableDocumentCheckpoint
	{
		public StructurallyEditableDocumentCheckpoint(IUndoStateReference undoState, string allText, RootedSemanticOutlineNode[] oldOutline)
		{
			UndoState = undoState;
			AllText = allText;
			OldOutline = oldOutline;
		}

		[XmlIgnore]
		public IUndoStateReference UndoState;

		public string AllText;

		[XmlIgnore]
		public RootedSemanticOutlineNode[] OldOutline;
	}
}

namespace DravidorDevTools.Parsing.SemanticOutline.Patcher
{
	/// <summary>An edit of an AI reply that could not be applied: the ID the reply gave it, and why, as told back to the model.</summary>
	public class RejectedEdit
	{
		public string EditID;
		public string Reason;
	}
}
