using DravidorDevTools.Abstractions;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// The text of an open editor, with the unsaved changes.
/// </summary>
public interface ITextAdapter
{
	string GetText(SourceRange range);
}

/// <summary>
/// A provider of tutorials (such as the AI assistant's) that the IDE opens by the provider's ID.
/// </summary>
public interface ITutorialHandler
{
	string ID { get; }
	void OnTutorialOpened(PromptLookupOptions workspace, TutorialSummary summary);
}
