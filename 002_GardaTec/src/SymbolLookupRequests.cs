using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

/// <summary>What a symbol lookup looks for: a symbol (its definition) or a type.</summary>
public enum dov2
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
/// found for a symbol of a file): its kind, language (gr8, the lookups of one language run
/// together), ID and name, and the locations it resolved to (zud1 adds one, GetResults lists them).
/// </summary>
public class TestCase
{
	readonly List<SourceLocation2> _Results = new List<SourceLocation2>();
	readonly dov2 _Kind;
	readonly DriverSpecificSymbolID _ID;

	public TestCase(dov2 kind, string languageID, string canonicalID, string name)
	{
		_Kind = kind;
		gr8 = languageID;
		_ID = new DriverSpecificSymbolID(canonicalID, name);
		rmr = name;
	}

	/// <summary>A symbol named in a prompt, by its ID; the kind tells how a name of several symbols is matched.</summary>
	public TestCase(PromptLookupKind kind, string languageID, string canonicalID, string name)
		: this(dov2.Symbol, languageID, canonicalID, name)
	{
		MatchKind = kind;
	}

	/// <summary>How a prompt reference matches a name of several symbols; null for other lookups.</summary>
	public PromptLookupKind? MatchKind { get; }

	/// <summary>The language of the symbol (the lookups of one language run as one).</summary>
	public string gr8 { get; }

	/// <summary>The symbol's name as it was written.</summary>
	public string rmr { get; }

	/// <summary>The symbol's qualified name when its ID is known (what the debugger evaluates), else null.</summary>
	public string sfi1 => _ID.IsValid ? IndexableName.xtb2(_ID).GetFullName("::", NameFormat.Qualified) : null;

	public dov2 n8o1() => _Kind;

	/// <summary>The symbol's ID (invalid when only its name is known).</summary>
	public DriverSpecificSymbolID a212() => _ID;

	/// <summary>Whether the lookup is made: cases found for a file's symbols can be left out.</summary>
	public bool Selected { get; set; } = true;

	public bool IsSelected() => Selected;

	/// <summary>Adds a location the symbol resolved to.</summary>
	public void zud1(SourceLocation2 location)
	{
		if (location == null)
			return;
		lock (_Results)
			_Results.Add(location);
	}

	/// <summary>The symbol resolved to at least one location.</summary>
	public bool gnc()
	{
		lock (_Results)
			return _Results.Count > 0;
	}

	public SourceLocation2[] GetResults()
	{
		lock (_Results)
			return _Results.ToArray();
	}

	public override string ToString() => rmr ?? _ID.ToString();
}

/// <summary>
/// A symbol of a file to look up (the token at a line; its search type), with the groups that
/// bind it to the outline of its file (nvx1) and, through their cases, the locations it resolved to.
/// </summary>
public abstract class LocalSymbolSet
{
	readonly List<mtd1> _Groups = new List<mtd1>();

	protected LocalSymbolSet(SymbolSearchType searchType, string token, DocumentPath document, int line, string disambiguation)
	{
		SearchType = searchType;
		fqs2 = token;
		dof1 = document;
		r642 = line;
		Disambiguation = disambiguation;
	}

	public SymbolSearchType SearchType { get; }

	/// <summary>The symbol's token.</summary>
	public string fqs2 { get; }

	/// <summary>The file the symbol is in.</summary>
	public DocumentPath dof1 { get; }

	/// <summary>The (zero-based) line of the symbol.</summary>
	public int r642 { get; }

	/// <summary>The text of the line up to the end of the token, when the line has the token more than once.</summary>
	public string Disambiguation { get; }

	/// <summary>The kind of lookup: a type for the type-related searches, a symbol for the others.</summary>
	public dov2 klu2 => SearchType == SymbolSearchType.ChildTypes || SearchType == SymbolSearchType.VariableType ? dov2.Type : dov2.Symbol;

	/// <summary>Keeps the group and returns it.</summary>
	public mtd1 nvx1(mtd1 group)
	{
		lock (_Groups)
			_Groups.Add(group);
		return group;
	}

	public mtd1[] GetGroups()
	{
		lock (_Groups)
			return _Groups.ToArray();
	}

	/// <summary>The locations the symbol resolved to, through the selected cases of its groups.</summary>
	public SourceLocation2[] GetLocations() => GetGroups().SelectMany(g => g.GetCases()).Where(c => c.IsSelected()).SelectMany(c => c.GetResults()).Distinct().ToArray();
}
