using System;

/// <summary>One completion offered for typed text.</summary>
public class Suggestion
{
    public Suggestion(string text, string description = null)
    {
        Text = text;
        Description = description;
    }

    public string Text { get; }
    public string Description { get; }

    public override string ToString() => Text;
}

/// <summary>Where a suggestion comes from, which the user can be shown and taken to.</summary>
public interface SuggestionContext
{
    string GetDescription();
    string GetLocationHint();
    string GetLocationLabel();
    void Navigate();
}

/// <summary>Tells that the items of a suggestion source changed.</summary>
public class ItemsChangedArgs : EventArgs
{
}

/// <summary>The base of objects that wrap an object of the GUI toolkit for code that does not depend on it.</summary>
public abstract class WrapperBase
{
}
