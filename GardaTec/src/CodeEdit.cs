using System;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// A snippet of code exchanged with the AI model: the lines sent (with the known errors appended
/// to them), which line of the file each comes from, and the file and scope it was taken from.
/// </summary>
public class CodeEdit
{
	/// <summary>The name the snippet is shown under.</summary>
	public string FileName;
	/// <summary>The language tag of the code block (also "debugrequest" for a batch of debugger commands).</summary>
	public string Extension;
	/// <summary>The lines of the snippet as they are sent.</summary>
	public string[] Lines;
	/// <summary>For each of Lines, the zero-based line of the file it comes from.</summary>
	public int[] ExtraLines;
	/// <summary>The lines of the file the model has seen; null when it has seen the whole file.</summary>
	public int[] VisibleLines;
	/// <summary>The part of the file the snippet covers; null for the whole file.</summary>
	public SourceRange? LocalRange;
	public CodeEditSource Source;
	/// <summary>Metadata computed before the snippet is sent.</summary>
	public string EagerMetadata;
	/// <summary>How the snippet's lines map back onto the file when the model's edit is applied.</summary>
	public string PatchMap;

	public DocumentPath FilePath => Source?.FilePath ?? default(DocumentPath);

	public override string ToString() => FileName ?? FilePath.FileName;
}

/// <summary>Where a snippet was taken from: the file, whether the model may edit it, and when it last changed.</summary>
public class CodeEditSource
{
	public DocumentPath FilePath;
	public bool IsWritable;
	/// <summary>The step of the AI session at which the file was last changed.</summary>
	public int LastModifiedStep;
	/// <summary>Why the snippet could not be taken from the file, or null.</summary>
	public Exception Error;
	/// <summary>The language of the file, when it merges the AI's replies itself (see ICodeEditLanguage); null for the generic merging.</summary>
	public ICodeEditLanguage Language;
}
