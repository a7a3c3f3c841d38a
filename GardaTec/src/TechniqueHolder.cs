/*
 * Wraps one technique reference in a holder whose field is set once.
 */
using static ObroVex.Session.PromptBasedReference;

public class TechniqueHolder
{
    public readonly TechniqueReference Technique;

    public TechniqueHolder(TechniqueReference technique)
    {
        Technique = technique;
    }
}
