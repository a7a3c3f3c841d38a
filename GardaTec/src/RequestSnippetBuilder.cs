/*
 * PromptBuilder collects prompt lines and renders each code snippet as a header line followed by a
 * fenced block. EditPromptContext bundles the request, snippets, merging strategy and plan lines
 * with one builder that template parts write into. It also reads include files from the template
 * directory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravidor.Core.Tools;
using ObroVex.Session;
using ObroVex.Templates;

public class PromptBuilder
{
	List<string> Result = new List<string>();
	public bool IsEmpty => Result.Count == 0;

	public void AddLines(string text)
	{
		Result.AddRange(text.Split('\n'));
	}

	public void AddLine(string line)
	{
		Result.Add(line);
	}

	public void AppendSnippet(CodeEdit snippet, MessageSeverity2 visibility)
	{
		if (!string.IsNullOrEmpty(snippet.FileName))
		{
			// Keeps one blank line before the file header; on an empty builder LastOrDefault is
			// null, so a blank line is added.
			if (Result.LastOrDefault() != "")
				Result.Add("");

			// Info placement with a range gives a "#FILE_EXCERPT" header with fileName; any other
			// case gives a "#FILE" header whose showing value is allLines without a range and
			// relevantLines with one.
			if (visibility == MessageSeverity2.Info && snippet.LocalRange != null)
			{
				var block = new FrameTextBuilder();
				using (var attr = block.BeginObject())
				{
					attr.SetValue("fileName", snippet.FileName);
				}
				Result.Add("#FILE_EXCERPT: " + block.GetText());
			}
			else
			{
				var block = new FrameTextBuilder();
				using (var attr = block.BeginObject())
				{
					attr.SetValue("name", snippet.FileName);
					if (snippet.LocalRange == null)
						attr.SetValue("showing", "allLines");
					else
						attr.SetValue("showing", "relevantLines");
				}

				Result.Add("#FILE: " + block.GetText());
			}
		}

		// The fence is tagged with the snippet's extension and followed by a blank line.
		Result.Add("```" + snippet.Extension);
		foreach (var line in snippet.Lines.EnsureNotNull())
			Result.Add(line);
		Result.Add("```");
		Result.Add("");
	}

	public string ToText() => string.Join("\n", Result.ToArray());
}

internal class EditPromptContext
{
	public readonly ScopedAIEditingRequest Request;
	public readonly CodeEdit[] Snippets;
	public readonly EditMergingStrategy MergingStrategy;
	public readonly string[] PlanLines;
	public readonly string TemplateDirectory;
	public MessageSeverity2 Placement;
	/// <summary>
	/// Falls back from the parsed prompt text to the original prompt, then to an empty string.
	/// </summary>
	public string UserPromptText => Request.ParsedPrompt.Text ?? Request.OriginalUserPrompt ?? "";
	public readonly PromptBuilder Builder = new PromptBuilder();

	public EditPromptContext(ScopedAIEditingRequest request, CodeEdit[] snippets, EditMergingStrategy mergingStrategy, string templateDirectory,
		string[] planLines = null)
	{
		Request = request;
		Snippets = snippets;
		MergingStrategy = mergingStrategy;
		TemplateDirectory = templateDirectory;
		PlanLines = planLines;
	}

	internal string[] ReadIncludedLines(string fileName)
	{
		if (string.IsNullOrEmpty(TemplateDirectory) || string.IsNullOrEmpty(fileName))
			return null;

		var fullPath = Path.Combine(TemplateDirectory, fileName);
		if (!File.Exists(fullPath))
			return null;

		// Lines are split on '\n' with trailing '\r' removed, so CRLF files read the same as LF
		// ones.
		return File.ReadAllText(fullPath).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
	}
}
