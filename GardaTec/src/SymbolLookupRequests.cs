using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

/// <summary>What a symbol lookup looks for: a symbol (its definition) or a type.</summary>
public enum SymbolLookupKind
{
	Symbol,
	Type,
}

/// <summary>
/// The ID a language driver gives a symbol (e.g. a USR of the code model), with the symbol's
/// short name. The default value stands for no ID.
/// </summary>
public readonly struct DriverSpecificSymbolID : IEquatable<DriverSpecificSymbolID>
{
	readonly string _CanonicalID;

	public DriverSpecificSymbolID(string canonicalID, string primaryName)
	{
		_CanonicalID = canonicalID;
		PrimaryName = primaryName;
	}

	public string PrimaryName { get; }

	public bool IsValid => !string.IsNullOrEmpty(_CanonicalID);

	public string ToCanonicalID() => _CanonicalID;

	public bool Equals(DriverSpecificSymbolID other) => _CanonicalID == other._CanonicalID;
	public override bool Equals(object obj) => obj is DriverSpecificSymbolID other && Equals(other);
	public override int GetHashCode() => _CanonicalID?.GetHashCode() ?? 0;
	public override string ToString() => _CanonicalID ?? PrimaryName ?? "";
}

/// <summary>
/// One lookup of a symbol for the AI's context (the symbol of a prompt reference, or a definition
/// found for a symbol of a file): its kind, language (LanguageID, the lookups of one language run
/// together), ID and name, and the locations it resolved to (AddResult adds one, GetResults lists them).
/// </summary>
public class TestCase
{
	readonly List<SourceLocation2> _Results = new List<SourceLocation2>();
	readonly SymbolLookupKind _Kind;
	readonly DriverSpecificSymbolID _ID;

	public TestCase(SymbolLookupKind kind, string languageID, string canonicalID, string name)
	{
		_Kind = kind;
		LanguageID = languageID;
		_ID = new DriverSpecificSymbolID(canonicalID, name);
		Name = name;
	}

	/// <summary>A lookup of a symbol by its ID with the search to make (definition, references, overrides...).</summary>
	public TestCase(SymbolSearchType searchType, string languageID, string canonicalID, string name)
		: this(searchType == SymbolSearchType.ChildTypes || searchType == SymbolSearchType.VariableType ? SymbolLookupKind.Type : SymbolLookupKind.Symbol, languageID, canonicalID, name)
	{
		SearchType = searchType;
	}

	/// <summary>The search the lookup makes; null for the lookups that give only a kind (they find the definition).</summary>
	public SymbolSearchType? SearchType { get; }

	/// <summary>A symbol named in a prompt, by its ID; the kind tells how a name of several symbols is matched.</summary>
	public TestCase(PromptLookupKind kind, string languageID, string canonicalID, string name)
		: this(SymbolLookupKind.Symbol, languageID, canonicalID, name)
	{
		MatchKind = kind;
	}

	/// <summary>How a prompt reference matches a name of several symbols; null for other lookups.</summary>
	public PromptLookupKind? MatchKind { get; }

	/// <summary>The language of the symbol (the lookups of one language run as one).</summary>
	public string LanguageID { get; }

	/// <summary>The symbol's name as it was written.</summary>
	public string Name { get; }

	/// <summary>The symbol's qualified name when its ID is known (what the debugger evaluates), else null.</summary>
	public string QualifiedName => _ID.IsValid ? IndexableName.FromKey(_ID).GetFullName("::", NameFormat.Qualified) : null;

	public SymbolLookupKind GetKind() => _Kind;

	/// <summary>The symbol's ID (invalid when only its name is known).</summary>
	public DriverSpecificSymbolID GetSymbolID() => _ID;

	/// <summary>Whether the lookup is made: cases found for a file's symbols can be left out.</summary>
	public bool Selected { get; set; } = true;

	public bool IsSelected() => Selected;

	/// <summary>Adds a location the symbol resolved to.</summary>
	public void AddResult(SourceLocation2 location)
	{
		if (location == null)
			return;
		lock (_Results)
			_Results.Add(location);
	}

	/// <summary>The symbol resolved to at least one location.</summary>
	public bool HasResults()
	{
		lock (_Results)
			return _Results.Count > 0;
	}

	public SourceLocation2[] GetResults()
	{
		lock (_Results)
			return _Results.ToArray();
	}

	public override string ToString() => Name ?? _ID.ToString();
}

/// <summary>
/// A symbol of a file to look up (the token at a line; its search type), with the groups that
/// bind it to the outline of its file (AddGroup) and, through their cases, the locations it resolved to.
/// </summary>
public abstract class LocalSymbolSet
{
	readonly List<SymbolLookupGroup> _Groups = new List<SymbolLookupGroup>();

	protected LocalSymbolSet(SymbolSearchType searchType, string token, DocumentPath document, int line, string disambiguation)
	{
		SearchType = searchType;
		Token = token;
		Document = document;
		Line = line;
		Disambiguation = disambiguation;
	}

	public SymbolSearchType SearchType { get; }

	/// <summary>The symbol's token.</summary>
	public string Token { get; }

	/// <summary>The file the symbol is in.</summary>
	public DocumentPath Document { get; }

	/// <summary>The (zero-based) line of the symbol.</summary>
	public int Line { get; }

	/// <summary>The text of the line up to the end of the token, when the line has the token more than once.</summary>
	public string Disambiguation { get; }

	/// <summary>The kind of lookup: a type for the type-related searches, a symbol for the others.</summary>
	public SymbolLookupKind LookupKind => SearchType == SymbolSearchType.ChildTypes || SearchType == SymbolSearchType.VariableType ? SymbolLookupKind.Type : SymbolLookupKind.Symbol;

	/// <summary>Keeps the group and returns it.</summary>
	public SymbolLookupGroup AddGroup(SymbolLookupGroup group)
	{
		lock (_Groups)
			_Groups.Add(group);
		return group;
	}

	public SymbolLookupGroup[] GetGroups()
	{
		lock (_Groups)
			return _Groups.ToArray();
	}

	/// <summary>What the code model said about the lookup (e.g. why the symbol was not found); null when it said nothing.</summary>
	public string Description { get; set; }

	/// <summary>The locations the symbol resolved to, through the selected cases of its groups.</summary>
	public SourceLocation2[] GetLocations() => GetGroups().SelectMany(g => g.GetCases()).Where(c => c.IsSelected()).SelectMany(c => c.GetResults()).Distinct().ToArray();
}

/// <summary>
/// An outline parser (a language's code model) that binds the looked-up symbols of several files in
/// one go rather than file by file: the lookups are grouped by the parser of each file's snapshot and
/// CreateLookupBuilder makes one builder for a group.
/// </summary>
public interface IBatchLookupParser
{
	/// <summary>The builder of the lookups of <paramref name="groups"/>; the files of the lookup (with the AI snippets taken from them) in <paramref name="files"/>. Null when there is nothing to build.</summary>
	ILookupBuilder CreateLookupBuilder(BatchLookupFiles files, FileSymbolSets[] groups);
}

/// <summary>The looked-up symbols of one file, with the file's snapshot (null, with no path, for the symbol sets of files that could not be opened).</summary>
public record FileSymbolSets(DocumentPath Path, LocalSymbolSet[] Sets, FileSnapshot Snapshot);

/// <summary>A file of a batched lookup: its snapshot and the AI snippet taken from it (null when the model has not seen it).</summary>
public readonly record struct LookupFile(FileSnapshot Snapshot, CodeEdit Edit);

/// <summary>The files of a batched lookup, by path.</summary>
public class BatchLookupFiles
{
	readonly IReadOnlyDictionary<DocumentPath, LookupFile> _Files;

	public BatchLookupFiles(IReadOnlyDictionary<DocumentPath, LookupFile> files)
	{
		_Files = files ?? new Dictionary<DocumentPath, LookupFile>();
	}

	public IEnumerable<DocumentPath> Paths => _Files.Keys;
}

/// <summary>
/// The index settings of a language whose index is not kept by the navigator (a temporary one, made
/// for files outside the projects); it searches the lookups itself through the searcher CreateSearcher gives.
/// </summary>
public interface ITemporaryIndexSettings
{
	/// <summary>A searcher for the lookups; null when the index cannot search now (the lookups then wait for the navigator's index).</summary>
	ISymbolLookupSearcher CreateSearcher();
}

/// <summary>Searches symbol lookups (adds the locations found to each case); disposed on the UI thread when done.</summary>
public interface ISymbolLookupSearcher : IDisposable
{
	void Search(TestCase[] cases, TaskContext context);
}

/// <summary>Describes the symbol sets of a lookup for the user: the symbols' names (up to a few) and how many files they are in.</summary>
public static class SectionDescriber
{
	const int MaxNamesShown = 5;

	/// <summary>E.g. "foo, bar (2 files)"; null when there are no symbol sets.</summary>
	public static string Describe(LocalSymbolSet[] sections)
	{
		if (sections == null || sections.Length == 0)
			return null;

		string[] names = sections.Select(s => s.Token).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToArray();
		int files = sections.Select(s => s.Document).Distinct().Count();
		string text = string.Join(", ", names.Take(MaxNamesShown));
		if (names.Length > MaxNamesShown)
			text += $" and {names.Length - MaxNamesShown} more";
		if (text.Length == 0)
			text = sections.Length == 1 ? "1 symbol" : $"{sections.Length} symbols";
		return files == 1 ? $"{text} ({sections[0].Document.FileName})" : $"{text} ({files} files)";
	}
}

/// <summary>How a symbol's usage was found.</summary>
public static class UsageTrackingID
{
	[Flags]
	public enum Flags
	{
		None = 0,
		/// <summary>The symbol was not at the place it was asked for and was found nearby instead.</summary>
		IncorrectLocation = 1,
	}
}
