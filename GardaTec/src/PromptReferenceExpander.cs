/*
 * Finds @-references in prompt text and rewrites them for an AI editing request. FindReferences
 * scans each line outside fenced code blocks, reads the id after every '@' with ReadReferenceId
 * and records spans in whole-text positions. ExpandPrompt then rebuilds the text span by span: a
 * known technique id is replaced by its formatted reference and collected, an id in the bracket
 * set keeps its text without the '@', and any other reference is copied unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ObroVex.Augmentations;
using ObroVex.Session;
using StringBuilder = System.Text.StringBuilder;

public class PromptReferenceExpander
{
    private readonly Dictionary<string, AiDocumentFactory.TechniqueEntry> _identifierToTechnique;
    private readonly HashSet<string> _openingBracketsTechniques;

    public PromptReferenceExpander(Dictionary<string, AiDocumentFactory.TechniqueEntry> identifierToTechnique, HashSet<string> openingBracketsIdentifiers)
    {
        this._identifierToTechnique = identifierToTechnique;
        this._openingBracketsTechniques = openingBracketsIdentifiers;
    }

    /// <summary>
    /// A trimmed line starting with ``` is a fence; one that also ends with ``` and is longer than
    /// six characters, such as "```x```", is inline code and does not toggle.
    /// </summary>
    public static bool IsCodeFenceLine(string firstTokenCode)
    {
        if (firstTokenCode == null)
            return false;

        string trimmed = firstTokenCode.Trim();
        if (trimmed.StartsWith("```") && trimmed.EndsWith("```") && trimmed.Length > 6)
            return false;

        return trimmed.StartsWith("```");
    }

    public static List<ReferenceSpan> FindReferences(string text)
    {
        if (text == null)
            return null;
        List<ReferenceSpan> result = new List<ReferenceSpan>();
        FileContents pt = new FileContents(text);
        bool inCodeBlock = false;
        foreach (FileContents.LineSegment2 ctx in pt.Lines())
        {
            if (IsCodeFenceLine(ctx.FirstTokenCode))
                inCodeBlock = !inCodeBlock;
            else if (!inCodeBlock)
            {
                int extraStart;
                // Each search resumes where the previous id ended. A lone '@' gives an empty id;
                // an unclosed bracket returns null with the index at line end, so the next search
                // finds nothing.
                for (int extraIndexesSum = 0, atIndex; (atIndex = ctx.FirstTokenCode.IndexOf('@', extraIndexesSum)) != -1; extraIndexesSum = extraStart)
                {
                    // ExtraIndexesSum turns a line-relative index into a whole-text position.
                    // Example: "see @[My Tech] now" on a line starting at 0 gives Start 4, End 14,
                    // id "My Tech".
                    int itemIdentifierStart = atIndex + ctx.ExtraIndexesSum;
                    atIndex++;
                    extraStart = atIndex;
                    string itemSymbol = ReadReferenceId(ctx.FirstTokenCode, ref extraStart);
                    if (itemSymbol == null)
                        continue;
                    result.Add(new ReferenceSpan(itemIdentifierStart, (extraStart + ctx.ExtraIndexesSum), itemSymbol));
                }
            }
        }
        return result;
    }

    public ScopedAIEditingRequest.PromptWithTechniques ExpandPrompt(string editorInput, PromptBasedReference[] nodes)
    {
        // Returns default when there is nothing to expand: no technique map, null input or no
        // references.
        if (_identifierToTechnique == null || _identifierToTechnique.Count == 0 || editorInput == null)
            return default;

        List<ReferenceSpan> techniqueReferences = FindReferences(editorInput);
        if (techniqueReferences == null || techniqueReferences.Count == 0)
            return default;

        List<AITechniqueSheet.AITechniqueReference> referencedTechniques = new List<AITechniqueSheet.AITechniqueReference>();
        StringBuilder result = new StringBuilder();
        int processedUntil = 0;

        foreach (var instance in techniqueReferences)
        {
            // Spans arrive in text order without overlap, so the text between them is copied as
            // is.
            result.Append(editorInput.Substring(processedUntil, instance.Start - processedUntil));
            if (_identifierToTechnique.TryGetValue(instance.Id, out var wrapper))
            {
                var tech = wrapper.Reference;
                result.Append(tech.FormatReference());
                referencedTechniques.Add(tech);
            }
            else if (_openingBracketsTechniques.Contains(instance.Id))
            {
                // Drops only the '@': "@[x]" becomes "[x]".
                result.Append(editorInput.Substring(instance.Start+1, instance.End - instance.Start-1));
            }
            else
            {
                result.Append(editorInput.Substring(instance.Start, instance.End - instance.Start));
            }
            
            processedUntil = instance.End;
        }
        if(processedUntil < editorInput.Length)
            result.Append(editorInput.Substring(processedUntil));

        return new ScopedAIEditingRequest.PromptWithTechniques() { Text = result.ToString(), ReferencedTechniques = referencedTechniques.ToArray() };
    }

    /// <summary>
    /// A '[' or '"' at index reads up to the matching ']' or '"' and moves index past it; with no
    /// closer it returns null and moves index to the end. Otherwise the id runs to the next
    /// whitespace or the end of the text.
    /// </summary>
    public static string ReadReferenceId(string text, ref int index)
    {
        if (index < text.Length && (text[index] == '[' || text[index] == '"'))
        {
            char rightPart = text[index] == '[' ? ']' : '"';
            int endIndex = text.IndexOf(rightPart, index + 1);
            if (endIndex != -1)
            {
                var result = text.Substring(index + 1, endIndex - index - 1);
                index = endIndex + 1;
                return result;
            }
            else
            {
                index = text.Length;
                return null;
            }
        }
        else
        {
            int end;
            for (end = index; end < text.Length && !Char.IsWhiteSpace(text[end]); end++)
                ;
            var result = text.Substring(index, end - index);
            index = end;
            return result;
        }
    }


    [ExtraTag]
    public struct ReferenceSpan
    {
        /// <summary>
        /// Start is the '@' position; End is exclusive, just past the id or its closing bracket.
        /// </summary>
        public readonly int Start;
        public readonly int End;
        public readonly string Id;

        public ReferenceSpan(int startIndex, int furtherEndIndex, string symbolName)
        {
            this.Start = startIndex;
            this.End = furtherEndIndex;
            this.Id = symbolName;
        }
    }
}
