/*
 * A named group of global symbol nodes. A node built from code locations keeps them all and takes
 * its name from the first one.
 */
using DravidorDevTools.SymbolIndexes;

public class SymbolGroup
{
	public readonly string GroupName;
	public readonly GlobalSymbolNode[] Symbols;

	public SymbolGroup(string groupName, GlobalSymbolNode[] symbols)
	{
		GroupName = groupName;
		Symbols = symbols;
	}
}

public class GlobalSymbolNode : DiscoveredGlobalSymbolNodeBase
{
	public readonly CodeLocationInfo[] Entries;

	/// <summary>
	/// Needs a non-empty array, because entries[0] supplies the name; an empty array throws
	/// IndexOutOfRangeException.
	/// </summary>
	public GlobalSymbolNode(CodeLocationInfo[] entries) : this(entries[0].Node) { Entries = entries; }
	public GlobalSymbolNode(IndexableName name) : base(name)
	{
		UntypedSpeculativeNameTarget = true;
	}
}
