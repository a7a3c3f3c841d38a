using System;
using System.Linq;
using DravidorDevTools.Tools;

/// <summary>
/// The name of a symbol as the symbol index keeps it: its components from the outermost scope in
/// (a::b::c), the kind of symbol it names and, when the language driver gave one, its canonical
/// ID. UsedComponentCount is the number of components in use: lowering it makes the name its parent's.
/// </summary>
public struct IndexableName
{
	const string Separator = "::";
	readonly string[] _Components;
	readonly IndexableNameSubtype _Subtype;
	readonly string _CanonicalID;
	public int UsedComponentCount;

	public IndexableName(string[] components, IndexableNameSubtype subtype = IndexableNameSubtype.None, string canonicalID = null)
	{
		_Components = components ?? Array.Empty<string>();
		_Subtype = subtype;
		_CanonicalID = canonicalID;
		UsedComponentCount = _Components.Length;
	}

	public int ComponentCount => UsedComponentCount;

	string[] Used => _Components == null ? Array.Empty<string>() : _Components.Take(UsedComponentCount).ToArray();

	public bool IsValid() => UsedComponentCount > 0;

	/// <summary>The name is of a namespace (not a symbol that can be looked up).</summary>
	public bool IsNamespace() => _Subtype == IndexableNameSubtype.Namespace;

	/// <summary>This name with one more component inside it.</summary>
	public IndexableName Append(string component) => new IndexableName(Used.Concat(new[] { component ?? "" }).ToArray(), _Subtype, null);

	public string GetShortName() => UsedComponentCount > 0 ? _Components[UsedComponentCount - 1] : null;

	/// <summary>The name of the scope the symbol is in; invalid for a name of one component.</summary>
	public IndexableName GetParentName() => UsedComponentCount > 1 ? new IndexableName(_Components.Take(UsedComponentCount - 1).ToArray()) : default(IndexableName);

	public IndexableNameSubtype GetSubtype() => _Subtype;

	/// <summary>The ID the language driver gave the symbol, or its full key when it gave none.</summary>
	public string GetCanonicalID() => _CanonicalID ?? GetKey(KeyFormat.Full);

	/// <summary>The key the index finds the name by: its components joined with "::".</summary>
	public string GetKey(KeyFormat format) => string.Join(Separator, Used);

	/// <summary>The name as shown: qualified (the components joined with <paramref name="separator"/>) or only its last component.</summary>
	public string GetFullName(string separator, NameFormat format) => format == NameFormat.Qualified ? string.Join(separator, Used) : GetShortName();

	/// <summary>A copy that no later change of the components this name was built from can reach.</summary>
	public IndexableName Snapshot() => new IndexableName(Used, _Subtype, _CanonicalID);

	/// <summary>
	/// The name with each run of equal components next to each other kept once (a::a::b is a::b),
	/// as a query that repeats a scope name asks for the same symbol.
	/// </summary>
	public IndexableName ReduceMultipleIdenticalQueries()
	{
		var used = Used;
		var reduced = used.Where((c, i) => i == 0 || c != used[i - 1]).ToArray();
		return new IndexableName(reduced, _Subtype, _CanonicalID);
	}

	/// <summary>True when the component at <paramref name="depth"/> is the same in both names.</summary>
	public bool ComponentMatches(IndexableName prefix, int depth) => depth < UsedComponentCount && depth < prefix.UsedComponentCount && _Components[depth] == prefix._Components[depth];

	/// <summary>True when both names have the same components.</summary>
	public static bool HaveSameComponents(IndexableName a, IndexableName b) => a.UsedComponentCount == b.UsedComponentCount && a.Used.SequenceEqual(b.Used);

	/// <summary>The name a key ("a::b::c") stands for.</summary>
	public static IndexableName FromKey(DriverSpecificSymbolID id) => FromKey(id.ToCanonicalID());

	public static IndexableName FromKey(string key) => string.IsNullOrEmpty(key) ? default(IndexableName) : new IndexableName(key.Split(new[] { Separator }, StringSplitOptions.None));

	public override string ToString() => GetKey(KeyFormat.Full);
}

/// <summary>How the key of a name is made.</summary>
public enum KeyFormat
{
	Full,
	FullName = Full,
}

/// <summary>How a name is shown: with its scopes, or alone.</summary>
public enum NameFormat
{
	Short,
	Qualified,
}

/// <summary>Shows the names of a language: its formatter puts the scopes together as the language writes them.</summary>
public interface INameFormatter
{
	string FormatName(IndexableName name, NameFormat format);
	/// <summary>The language whose names these are: the key of its symbol index.</summary>
	string GetLanguageKey();
}

/// <summary>The kinds of symbols the index knows; the ones with a SettingDisplay can have quick-edit templates.</summary>
public enum IndexableNameSubtype
{
	None = 0,
	Namespace = 1,
	[SettingDisplay("Types", "Classes, structures, unions and enumerations")]
	Type = 2,
	[SettingDisplay("Functions", "Functions and methods")]
	Function = 3,
	Variable = 4,
	Macro = 5,
}

public static class IndexableNameSubtypeExtensions
{
	/// <summary>The kind of symbol, as the icons and the AI tools group them.</summary>
	public static GeneralizedSymbolType GeneralizedSymbolType(this IndexableNameSubtype subtype)
	{
		switch (subtype)
		{
			case IndexableNameSubtype.Namespace:
				return DravidorDevTools.Tools.GeneralizedSymbolType.Namespace;
			case IndexableNameSubtype.Function:
				return DravidorDevTools.Tools.GeneralizedSymbolType.Function;
			default:
				return DravidorDevTools.Tools.GeneralizedSymbolType.Unknown;
		}
	}
}

/// <summary>The icon of each kind of symbol.</summary>
public static class SymbolIconMap
{
	public static object GetIcon(IndexableNameSubtype subtype) => subtype.GeneralizedSymbolType();
}
