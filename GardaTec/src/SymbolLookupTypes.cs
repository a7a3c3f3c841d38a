// A symbol lookup of the AI's context builder is the TestCase a TestSelection carries;
// OutlineBuilder and SymbolLookup name it TestCase.
using System.Collections.Generic;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// A symbol of a source file whose definitions are looked up (for the AI's context): its name,
/// the file and line it was seen at, the kind of lookup to make, and the lookups (cases) made for
/// it. A LocalSymbolSet keeps these groups; OutlineBuilder binds each of them to the outline
/// scope that contains it and adds a case per matching definition.
/// </summary>
public class SymbolLookupGroup
{
	readonly List<TestCase> _Cases = new List<TestCase>();

	public SymbolLookupGroup(string name, DocumentPath document, SourceCoordinates position, SymbolLookupKind kind)
	{
		Name = name;
		Document = document;
		Position = position;
		Kind = kind;
	}

	/// <summary>The symbol's name.</summary>
	public string Name { get; }

	/// <summary>The file the symbol was seen in.</summary>
	public DocumentPath Document { get; }

	/// <summary>Where the symbol was seen (the column may be -1: only the line counts).</summary>
	public SourceCoordinates Position { get; }

	public SymbolLookupKind Kind { get; }

	/// <summary>Adds a lookup case for the symbol and returns it.</summary>
	public TestCase AddCase(TestCase lookup)
	{
		_Cases.Add(lookup);
		return lookup;
	}

	public IReadOnlyList<TestCase> GetCases() => _Cases;

	/// <summary>Set by whoever resolves the lookup: IncorrectLocation when the symbol was found elsewhere than at Document/Position as asked.</summary>
	public UsageTrackingID.Flags Flags { get; set; }

	public UsageTrackingID.Flags GetFlags() => Flags;

	/// <summary>What the code model says about the lookup (e.g. why nothing was found); null when it says nothing.</summary>
	public string Description { get; set; }

	public override string ToString() => Name + " @ " + Document + ":" + (Position.Line + 1);
}

/// <summary>
/// Binds looked-up symbols to the definitions a file's outline has for them; Run runs it on the
/// lookup's background task.
/// </summary>
public interface ILookupBuilder
{
	void Run(TaskContext context);
}
