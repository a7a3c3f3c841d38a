using System;
using System.Collections.Generic;

/// <summary>A result of a search of the symbol index, as a search session lists it.</summary>
public interface ISearchResult
{
}

/// <summary>The root of the IDE's interaction: the selection manager, whose slots say what the user works with.</summary>
public interface IInteractionRoot
{
}

/// <summary>What gives the highlighting of a language's text (the language service).</summary>
public interface ISourceResolver
{
	/// <summary>The highlighting of text in the language <paramref name="languageId"/> for the target; null for an unknown language.</summary>
	IHighlightProvider GetHighlightProvider(string languageId, IHighlightTarget target);
}

/// <summary>Values kept by key for the session (e.g. the language each registered document node stands for).</summary>
public class NodeStore
{
	readonly Dictionary<string, string> _Values = new Dictionary<string, string>();

	/// <summary>Keeps the value under the key, replacing the one kept before.</summary>
	public void Register(string value, string key)
	{
		lock (_Values)
			_Values[key ?? ""] = value;
	}

	/// <summary>The value kept under the key, or null.</summary>
	public string TryGet(string key)
	{
		lock (_Values)
			return _Values.TryGetValue(key ?? "", out var value) ? value : null;
	}
}

/// <summary>Text that is highlighted by a language's highlighter (a code snippet in a view outside the editor).</summary>
public interface IHighlightTarget
{
}

/// <summary>The highlighter of a text in one language.</summary>
public interface IHighlightProvider
{
}

/// <summary>A language driver that can highlight text outside the editor.</summary>
public interface IHighlightingLanguage
{
	IHighlightProvider CreateHighlightProvider(IHighlightTarget target);
}

/// <summary>
/// The token kinds a language driver colours its text with, named by their source (GetTokenSourceName: the enum
/// or class of the kinds): the saved syntax of a document names its token kinds so, and FindTokenKind gives
/// the kind of a name back (null for a name the driver no longer has).
/// </summary>
public abstract class CompileSettings
{
	public abstract string GetTokenSourceName();

	public abstract ChunkSource FindTokenKind(string name);
}

/// <summary>A document that explains why the debugger's location cannot be shown (the file is missing, has no mapping...).</summary>
public interface ISourceCodeExplanationProvider
{
	/// <summary>Shows the explanation of the model (a missing source, an exception without context, an unmapped path).</summary>
	void SetReason(ICommandTarget model);
}

namespace DravidorDevTools.Editor.Interfaces
{
	/// <summary>What a preference action carries: a described source of the action.</summary>
	public interface IDescribedSource
	{
		string Description { get; }
	}
}

/// <summary>
/// A debug target whose session produced a report (a trace file's annotations); the AI engine opens
/// its linear session window for the report when such a session stops.
/// </summary>
public interface SessionTargetBase
{
	/// <summary>The report's text; null while there is none.</summary>
	string ReportText { get; }
}
