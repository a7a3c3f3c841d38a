/*
 * Wraps a description string, set once at construction, as a named and described source.
 */
using DravidorDevTools.Editor.Interfaces;

public class NamedSource : INamedReference, DravidorDevTools.Editor.Interfaces.IDescribedSource
{
    public NamedSource(string description)
    {
        this.description = description;
    }

    private readonly string description;
    public string Description { get { return description; } }
}
