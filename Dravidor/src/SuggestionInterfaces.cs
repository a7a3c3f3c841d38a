/*
 * Declares suggestion providers that filter suggestions with change notification, and completion
 * sources that start a provider for text at a position.
 */
using System;
using System.ComponentModel;

public interface ISuggestionProvider : INotifyPropertyChanged
{
    string EmptyText { get; }
    Suggestion[] FilteredSuggestions { get; }
    void Reset();
    SuggestionSession RequestSuggestions(string text, int position, SuggestionContext context);
    /// <summary>
    /// Text and position are passed by ref, so applying a suggestion rewrites both in the caller's
    /// variables.
    /// </summary>
    void ApplySuggestion(ref string text, ref int position, Suggestion suggestion, char typedChar);
}

public interface ISuggestionSource : ISuggestionProvider, INotifyPropertyChanged
{
    event EventHandler<ItemsChangedArgs> ItemsChanged;
}

public interface ICompletionSource
{
    ISuggestionProvider TryStartCompletionSession(IFileSystemContext context, string text, ref int position, char typedChar);
}
