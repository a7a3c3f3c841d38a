using System.Collections.Generic;
using DravidorDevTools.Editor.Coordinates;

namespace DravidorDevTools.SyntaxParsing
{
	/// <summary>
	/// A foldable region of a source file as a parse reports it (ParseDetails.Regions): its range, the
	/// text its folded placeholder shows, and whether it starts folded. The editor's
	/// CollapsibleRegionStore turns the regions of each parse into CollapsibleRegions, and keeps the
	/// folded state of a region across parses by its path of NodeAlias keys.
	/// </summary>
	public class CodeFoldNode
	{
		public CodeFoldNode(SourceRange sourceRange, string title, bool collapsedByDefault, string nodeAlias = null, SyntaxNodeKey syntaxKey = null)
		{
			SourceRange = sourceRange;
			Title = title;
			CollapsedByDefault = collapsedByDefault;
			NodeAlias = nodeAlias;
			SyntaxKey = syntaxKey;
		}

		public SourceRange SourceRange { get; }

		/// <summary>The text of the folded placeholder (e.g. "{...}"); null for "...".</summary>
		public string Title { get; }

		public bool CollapsedByDefault { get; }

		/// <summary>A key that names the region among its siblings (e.g. the function name), so its folded state survives edits; null to number it.</summary>
		public string NodeAlias { get; }

		/// <summary>The syntax node the region folds, for comparing two versions of the file (SyntaxSnapshot); null if the parser gives none.</summary>
		public SyntaxNodeKey SyntaxKey { get; }

		public override string ToString() => NodeAlias ?? Title;
	}

	/// <summary>
	/// The identity of a node of a syntax tree. A parser that reuses the nodes of unchanged code
	/// between two parses hands the same key for them, so comparing keys by reference tells the
	/// unchanged regions from the changed ones.
	/// </summary>
	public class SyntaxNodeKey
	{
		public SyntaxNodeKey(string description)
		{
			Description = description;
		}

		/// <summary>What the node is, e.g. "function main".</summary>
		public string Description { get; }

		public override string ToString() => Description;
	}

	/// <summary>
	/// A comparison of the syntax trees of two versions of a file (e.g. before and after an edit
	/// session): the pairs of nodes that stand at the same place in both. Given to
	/// CollapsibleRegionStore.SetSyntaxSnapshot, it folds the regions whose node is the same in both
	/// versions and adds folds over the changed code, so a reviewer sees only what changed.
	/// FilterVersion is the parse generation of the regions it was made against.
	/// </summary>
	public class SyntaxSnapshot
	{
		readonly List<NodeMatch> _Matches;

		public SyntaxSnapshot(int filterVersion, IEnumerable<NodeMatch> matches)
		{
			FilterVersion = filterVersion;
			_Matches = new List<NodeMatch>(matches ?? new NodeMatch[0]);
		}

		public int FilterVersion { get; }

		public List<NodeMatch> GetMatches() => _Matches;

		/// <summary>A node of one version: its identity and its range in the current text.</summary>
		public class Node
		{
			public Node(SyntaxNodeKey key, SourceRange range)
			{
				Key = key;
				Range = range;
			}

			public SyntaxNodeKey Key { get; }

			public SourceRange Range { get; }

			/// <summary>The start (end = false) or the end (end = true) of the node.</summary>
			public SourceCoordinates GetEdgeLocationSlow(bool end) => end ? Range.ExclusiveEnd : Range.InclusiveStart;
		}

		/// <summary>
		/// A node of the old version and its counterpart in the new one: the same Node object when
		/// the code did not change, two objects when it changed, a null side when it was added or removed.
		/// </summary>
		public class NodeMatch
		{
			public NodeMatch(Node oldNode, Node newNode)
			{
				OldNode = oldNode;
				NewNode = newNode;
			}

			public Node OldNode { get; }

			public Node NewNode { get; }

			/// <summary>What the placeholder of the changed code shows: the node's description, or null.</summary>
			public string GetDescription() => (NewNode ?? OldNode)?.Key?.Description;
		}
	}
}
