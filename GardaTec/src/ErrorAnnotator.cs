/*
 * Appends error text to the lines of code snippets before they go into a prompt, and later cuts a
 * tag matched by a regex out of edited lines. The constructor takes the filter and tag regex only
 * when the template has an AttachActionableErrors layer. Otherwise both stay null, and
 * AttachErrors and StripErrorMarkers return at once. AttachErrors has to run first for References
 * to hold the errors it attached.
 */
using System.Collections.Generic;
using System.Linq;

using Dravidor.Core.Tools;
using DravidorCore;
using DravidorDevTools.Parsing.SemanticOutline;
using ObroVex.Templates;

class ErrorAnnotator
{

    readonly ErrorSetFilter ErrorFilter;

    SerializableRegex SilentActionableErrorFixTagRegex;
    /// <summary>
    /// Returns a copy of the errors attached by the last AttachErrors call, so callers cannot
    /// change the internal list.
    /// </summary>
    public ActionableReference[] References => ActionableReferences.ToArray();

    public static bool HasActionableErrorLayer(AdvancedPromptTemplate templ)
    {
        return templ?.PreprocessingLayers?.Any(l => l is PreprocessingLayer.AttachActionableErrors) == true;
    }

    public ErrorAnnotator(AIEditingEngine engine, AdvancedPromptTemplate template, ErrorSetFilter errorFilter)
    {
        foreach(var pp in template.PreprocessingLayers.EnsureNotNull())
        {
            if(pp is PreprocessingLayer.AttachActionableErrors ae)
            {
                SilentActionableErrorFixTagRegex = ae.ErrorFixTag;
                ErrorFilter = errorFilter;
            }
        }
    }

    readonly List<ActionableReference> ActionableReferences = new List<ActionableReference>();

    public void AttachErrors(CodeEdit[] edits)
    {
        if (ErrorFilter == null)
            return;
        // Each call starts over, so References only reflects the latest set of edits.
        ActionableReferences.Clear();
        foreach (var input in edits)
        {
            if (input.Source == null || input.Lines == null || input.ExtraLines == null)
                continue;
            var errors = ErrorFilter.GetReferencesForFile(input.Source.FilePath);
            if (errors == null)
                continue;
            var lineGroups = errors.GroupBy(e => e.Location.Line).ToDictionaryOfArrays();
            for (var i = 0; i < input.Lines.Length; i++)
            {
                // Snippet line i is matched to errors through the source line number that
                // ExtraLines gives for it. A null means no source line, so nothing is attached.
                var tl = input.ExtraLines.TryGet2(i);
                if (tl == null)
                    continue;
                if(lineGroups.TryGetValue(tl.Value, out var err))
                {
                    if(err.Length == 1)
                        input.Lines[i] += " <<<ERROR: " + err[0].Text;
                    else
                        input.Lines[i] += " <<<ERRORS: " + string.Join("; ", err.ArraySelect(e => e.Text));
                    ActionableReferences.AddRange(err);
                }
            }

        }
    }

    public void StripErrorMarkers(List<CodeEdit> results)
    {
        if (ErrorFilter == null || SilentActionableErrorFixTagRegex == null)
            return;
        
        for (var i = 0; i < results.Count; i++)
        {
            var input = results[i];
            var newOutputs = input.Lines.ToList();
            bool modified = false;
            
            for (var j = 0; j < newOutputs.Count; j++)
            {
                var m = SilentActionableErrorFixTagRegex.Match(newOutputs[j]);
                if (!m.Success)
                    continue;
                // Only the first match on each line is cut out, and the text on both sides of it
                // is kept.
                var newString = newOutputs[j].Substring(0, m.Groups[0].Index) +
                    newOutputs[j].Substring(m.Groups[0].Index + m.Groups[0].Length);
                modified = true;
                // A line left empty or all whitespace by the cut is removed. j is stepped back so
                // the line that shifted into slot j is checked next.
                if (newString.Trim() == "")
                    newOutputs.RemoveAt(j--);
                else
                    newOutputs[j] = newString;
            }

            if (modified)
            {
                input.Lines = newOutputs.ToArray();
                // Stored back into the list so the caller sees the new lines.
                results[i] = input;
            }
        }
    }



}
