using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

/// <summary>
/// A file the AI's context is built from: its name as the model sees it, its path, its text as
/// parsed (the snapshot), whether it is quoted by its scopes (inline) rather than as a whole,
/// whether the model may edit it, and the step of the session it was last changed at.
/// </summary>
public class OutlineSourceFile
{
	public OutlineSourceFile(string name, DocumentPath documentPath, FileSnapshot snapshot, bool isInline, bool isWritable, int lastModifiedStep)
	{
		Name = name;
		DocumentPath = documentPath;
		Snapshot = snapshot;
		IsInline = isInline;
		IsWritable = isWritable;
		LastModifiedStep = lastModifiedStep;
	}

	/// <summary>The name the model sees the file under; null for the file's own name.</summary>
	public string Name { get; }
	public DocumentPath DocumentPath { get; }
	public FileSnapshot Snapshot { get; }
	public bool IsInline { get; }
	public bool IsWritable { get; }
	public int LastModifiedStep { get; }

	public override string ToString() => Name ?? DocumentPath.FileName;
}

/// <summary>How deep the references a snippet makes are followed to quote what they refer to (0: not at all).</summary>
public class ReferenceDiscoveryOptions
{
	public int CaptureReferenceDepth;
}

/// <summary>What an outline parser follows and trims when it makes the snippets of the AI's context.</summary>
public class ReferenceResolver
{
	public ReferenceResolver(object codeTrimmingSettings, ReferenceDiscoveryOptions options)
	{
		CodeTrimmingSettings = codeTrimmingSettings;
		Options = options ?? new ReferenceDiscoveryOptions();
	}

	public object CodeTrimmingSettings { get; }
	public ReferenceDiscoveryOptions Options { get; }
}

/// <summary>The snippets (one per quoted file or scope) the AI's prompt quotes, and how many items were trimmed to fit.</summary>
public struct MergedEdits
{
	public CodeEdit[] Edits;
	public int TrimmedCount;

	public static MergedEdits Concat(MergedEdits a, MergedEdits b) => new MergedEdits
	{
		Edits = (a.Edits ?? Array.Empty<CodeEdit>()).Concat(b.Edits ?? Array.Empty<CodeEdit>()).ToArray(),
		TrimmedCount = a.TrimmedCount + b.TrimmedCount,
	};
}

/// <summary>The outlines of a group of files that one parser read for the AI's context.</summary>
public abstract class ParsedOutline : IDisposable
{
	/// <summary>The outline of the file, or null when the file is not in this group.</summary>
	public abstract WrappedSemanticOutline tryLookupOutline(DocumentPath document);

	/// <summary>The scopes of the files the AI may be given as context (by their persistent references); null for none.</summary>
	public abstract DocumentContextItem[] CollectNodeCandidatesForAIEditing(int version, PersistentScope[] metadata);

	/// <summary>The snippets of the files for the prompt.</summary>
	public abstract MergedEdits CreateAssembly(CodeMergingStrategy strategy, PersistentScope[] metadata);

	public virtual void Dispose()
	{
	}
}

/// <summary>
/// A language's parser that makes structured snippets of its files for the AI (the scopes
/// they are edited by, trimmed to fit): the code model of the language implements it. Files of
/// languages without one are quoted whole (FallbackOutline).
/// </summary>
public abstract class OutlineParser : OutlineLanguageParser
{
	/// <summary>The outlines of the files, or null to have them quoted whole.</summary>
	public abstract ParsedOutline TryParseFiles(TaskContext context, OutlineSourceFile[] files, Action<Exception> warningLogger, ReferenceResolver resolver, CodeMergingStrategy mergingStrategy);
}

/// <summary>
/// Files quoted whole: each file becomes one snippet of all its lines (writable as the file is),
/// with the outline its snapshot's parser makes, if any; a file whose text cannot be read is
/// reported to the warning logger and left out.
/// </summary>
public class FallbackOutline : ParsedOutline
{
	readonly OutlineSourceFile[] _Files;
	readonly TaskContext _Context;
	readonly Action<Exception> _WarningLogger;

	public FallbackOutline(TaskContext context, OutlineSourceFile[] files, Action<Exception> warningLogger)
	{
		_Context = context;
		_Files = files ?? Array.Empty<OutlineSourceFile>();
		_WarningLogger = warningLogger;
	}

	public override WrappedSemanticOutline tryLookupOutline(DocumentPath document)
	{
		var file = _Files.FirstOrDefault(f => f.DocumentPath == document);
		if (file?.Snapshot?.Parser == null)
			return null;
		try
		{
			return file.Snapshot.GetOutline(_Context);
		}
		catch (Exception ex)
		{
			_WarningLogger?.Invoke(ex);
			return null;
		}
	}

	/// <summary>Whole files have no scopes to choose from.</summary>
	public override DocumentContextItem[] CollectNodeCandidatesForAIEditing(int version, PersistentScope[] metadata) => Array.Empty<DocumentContextItem>();

	public override MergedEdits CreateAssembly(CodeMergingStrategy strategy, PersistentScope[] metadata)
	{
		var edits = new List<CodeEdit>();
		foreach (var file in _Files)
		{
			var edit = new CodeEdit
			{
				FileName = file.Name ?? file.DocumentPath.FileName,
				Extension = System.IO.Path.GetExtension(file.DocumentPath.FullPath ?? "").TrimStart('.'),
				Source = new CodeEditSource { FilePath = file.DocumentPath, IsWritable = file.IsWritable, LastModifiedStep = file.LastModifiedStep },
			};
			try
			{
				var text = file.Snapshot?.Text ?? throw new Exception("The text of " + file.DocumentPath + " is not available");
				edit.Lines = text.Replace("\r\n", "\n").Split('\n');
			}
			catch (Exception ex)
			{
				edit.Source.Error = ex;
				_WarningLogger?.Invoke(ex);
				continue;
			}
			edits.Add(edit);
		}
		return new MergedEdits { Edits = edits.ToArray() };
	}
}
