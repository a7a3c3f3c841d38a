/*
 * Splits the tag lines of an AI reply into instruction options between begin and end marker lines,
 * and returns them sorted by order. Markers are compared after trimming, removing all spaces and
 * lowercasing, so "Begin Option" matches "beginoption". Inside an option, a number-prefix line
 * sets its order, a title-prefix line sets its title, and any other line is appended to its
 * instructions. Outside options, a most-likely-option line moves the named option to the front.
 */
using System.Collections.Generic;
using System.Linq;

using Dravidor.Core.Tools;

using ObroVex.Templates;
using ObroVex.Session;

internal class ExpandedInstructionsParser : IPostprocessor
{
    AiEditSession2 Session;
    AdvancedPromptTemplate.PostprocessingRequest.ExpandInstructions TemplateDefinition { get; }
    public ExpandedInstructionsParser(AiEditSession2 session, AdvancedPromptTemplate.PostprocessingRequest.ExpandInstructions templateDefinition)
    {
        Session = session;
        TemplateDefinition = templateDefinition;
    }

    public SavedAISession.PostprocessingResults Postprocess(string[] Tags, TaskContext progressReport, int currentAnswerNumber)
    {
        var options = new List<SavedAISession.PostprocessingResults.ExpandedInstructions.Option>();
        var matchBegin = TemplateDefinition.BeginLine.Trim().Replace(" ", "").ToLower();
        var matchEnd = TemplateDefinition.EndLine.Trim().Replace(" ", "").ToLower();
        // An option exists before any begin line, so lines before the first begin line are
        // collected too, and they are added if an end line comes first.
        SavedAISession.PostprocessingResults.ExpandedInstructions.Option currentOption = new SavedAISession.PostprocessingResults.ExpandedInstructions.Option();
        foreach (var tag in Tags)
        {
            var trimmedLine = tag.Trim().Replace(" ", "").ToLower();
            if (trimmedLine == matchBegin)
            {
                // Order defaults to the 1-based position of the option, so the third option gets
                // 3.
                currentOption = new SavedAISession.PostprocessingResults.ExpandedInstructions.Option { Order = options.Count + 1 };
            }
            else if (trimmedLine == matchEnd)
            {
                if (currentOption != null)
                    options.Add(currentOption);
                currentOption = null;
            }
            else if (currentOption != null)
            {
                if (TemplateDefinition.NumberPrefix != null && tag.StartsWith(TemplateDefinition.NumberPrefix))
                {
                    // If the text after the prefix is not an integer, the line is ignored and
                    // Order stays as it was.
                    if (int.TryParse(tag.Substring(TemplateDefinition.NumberPrefix.Length).Trim(), out var subOrder))
                        currentOption.Order = subOrder;
                }
                else if (TemplateDefinition.TitlePrefix != null && tag.StartsWith(TemplateDefinition.TitlePrefix))
                    currentOption.Title = tag.Substring(TemplateDefinition.TitlePrefix.Length).Trim();
                else
                    currentOption.Instructions += tag.Trim() + "\n";
            }
            else
            {
                // Looks the option up by its 1-based position in the list. Setting its Order to 0
                // sorts it ahead of every positive order. When TryGet gives null for the number,
                // nothing changes.
                if (TemplateDefinition.MostLikelyOptionNumber != null && tag.StartsWith(TemplateDefinition.MostLikelyOptionNumber) && int.TryParse(tag.Substring(TemplateDefinition.MostLikelyOptionNumber.Length).Trim(), out var order))
                {
                    var opt = options.TryGet(order - 1);
                    if (opt != null)
                        opt.Order = 0;
                }
            }
        }



        return new SavedAISession.PostprocessingResults.ExpandedInstructions()
        {
            Options = options.OrderBy(o => o.Order).ToArray()
        };
    }




}
