using System;

/// <summary>
/// A language driver, created for a language by its factory: it names its language, tells the
/// token types it colours with, gives the compile settings and creates the backends that parse
/// the documents and the projects of its language.
/// </summary>
public interface IndexSettings
{
	/// <summary>The ID of the language.</summary>
	string GetLanguageID();
	/// <summary>The name of the language as the user sees it.</summary>
	string GetLanguageName();
	/// <summary>The enum of the driver's token types, whose colours the user can set; null for none.</summary>
	Type GetTokenTypeEnum();
	/// <summary>The settings folder under which the colours of the token types are stored.</summary>
	string GetSettingsPrefix();
	CompileSettings GetCompileSettings();
	/// <summary>The backend that serves a whole project (its index, its symbols).</summary>
	ServiceBackend CreateServiceBackend(ProjectWorkspace.ProjectContext project, IModelSourceLookup session);
	/// <summary>The backend that parses one document; <paramref name="projectBackend"/> is its project's, or null.</summary>
	LanguageBackend CreateBackend(IBackendHost host, ServiceBackend projectBackend);
	/// <summary>The parser of the outline of the language's documents; null when the language has none.</summary>
	ISemanticOutlineParser GetOutlineParser() => null;
}
