using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;

namespace DravidorDevTools.Parsing.SemanticOutline
{
	/// <summary>The child nodes of an outline node (or the top-level nodes of a file), in the order of the text.</summary>
	public class RootedOutlineNodeCollection
	{
		readonly RootedSemanticOutlineNode[] _Nodes;

		public RootedOutlineNodeCollection(IEnumerable<RootedSemanticOutlineNode> nodes) => _Nodes = nodes?.ToArray() ?? Array.Empty<RootedSemanticOutlineNode>();

		public RootedSemanticOutlineNode[] AllNodes => _Nodes;
		public bool HasNodes => _Nodes.Length > 0;
	}

	/// <summary>A node of the outline a parser makes of a file.</summary>
	public interface ISemanticOutlineNode
	{
		RootedSemanticOutlineNode.NodeName Name { get; }
		EditorExtensionFlags Flags { get; }
		/// <summary>Where the node's name stands.</summary>
		SourceCoordinates PrimaryLocation { get; }
		SourceRange EntireRange { get; }
		Enum Icon { get; }
		ISemanticOutlineNode[] ChildNodes { get; }

		/// <summary>Appends the node's name to <paramref name="name"/>; false for a node without a name.</summary>
		bool ComputeIndexableName(ref IndexableName name)
		{
			if (string.IsNullOrEmpty(Name.PrimaryName))
				return false;
			name = name.Append(Name.PrimaryName);
			return true;
		}
	}

	/// <summary>The settings a language's parser is run with, kept for each matched extension.</summary>
	public class ParserSettings
	{
	}

	/// <summary>An outline parser of a language driver, which also names its symbols and has settings of its own.</summary>
	public abstract class OutlineLanguageParser : ISemanticOutlineParser
	{
		public abstract IReconstructedSemanticOutline ComputeSemanticOutline(ITraceSource input, CancelFlag cancel);

		/// <summary>How the language writes the names of its symbols.</summary>
		public abstract INameFormatter GetNameFormatter();

		public virtual ParserSettings CreateSettings() => new ParserSettings();
	}

}

/// <summary>The outline a parser made of a file: its top-level nodes.</summary>
public interface IReconstructedSemanticOutline
{
	DravidorDevTools.Parsing.SemanticOutline.ISemanticOutlineNode[] TopLevelNodes { get; }
}

/// <summary>The text a parser is given: the text, the version of the document it was taken from (-1 when none) and what the file is.</summary>
public class ITraceSource
{
	public ITraceSource(string text, int snapshotVersion, ParseSourceInfo sourceInfo = null)
	{
		Text = text;
		SnapshotVersion = snapshotVersion;
		SourceInfo = sourceInfo;
	}

	/// <summary>The text of a file that a language's extension matcher matched.</summary>
	public ITraceSource(string text, object parserContext)
	{
		Text = text;
		SnapshotVersion = -1;
		ParserContext = parserContext;
	}

	public string Text { get; }
	public string FormattedSourceText => Text;
	public int SnapshotVersion { get; }
	public string GetSourceText() => Text;
	public int GetSnapshotVersion() => SnapshotVersion;
	public ParseSourceInfo SourceInfo { get; }
	public object ParserContext { get; }
}

/// <summary>What a file given to a parser is: its path, the parse output of its document, and the project it belongs to.</summary>
public class ParseSourceInfo
{
	public ParseSourceInfo(DocumentPath path, DocumentSnapshot parseOutput, DocumentPath projectPath)
	{
		Path = path;
		ParseOutput = parseOutput;
		ProjectPath = projectPath;
	}

	public DocumentPath Path { get; }
	public DocumentSnapshot ParseOutput { get; }
	public DocumentPath ProjectPath { get; }
}

/// <summary>
/// The outline of a file, as a language's parser hands it in: the nodes are wrapped into
/// RootedSemanticOutlineNodes, which know their parents, so that they can be found by position
/// and by the names on their path.
/// </summary>
public class WrappedSemanticOutline
{
	WrappedSemanticOutline(IReconstructedSemanticOutline outline)
	{
		TopLevelNodes = Convert(outline?.TopLevelNodes, null);
	}

	public RootedOutlineNodeCollection TopLevelNodes { get; }

	/// <summary>The wrapped outline; a missing outline gives an outline with no nodes.</summary>
	public static WrappedSemanticOutline Wrap(IReconstructedSemanticOutline outline) => new WrappedSemanticOutline(outline);

	static RootedOutlineNodeCollection Convert(ISemanticOutlineNode[] nodes, RootedSemanticOutlineNode parent)
	{
		var result = new List<RootedSemanticOutlineNode>();
		foreach (var node in nodes ?? Array.Empty<ISemanticOutlineNode>())
		{
			var rooted = new RootedSemanticOutlineNode(parent, node.Name, (SemanticOutlineFlags)(int)node.Flags, node.PrimaryLocation, node.EntireRange, node.Icon);
			rooted.ChildNodes = Convert(node.ChildNodes, rooted);
			var name = default(IndexableName);
			if (node.ComputeIndexableName(ref name) && name.GetSubtype() != IndexableNameSubtype.None)
				rooted.FilterableKind = name.GetSubtype();
			result.Add(rooted);
		}
		return new RootedOutlineNodeCollection(result);
	}

	IEnumerable<RootedSemanticOutlineNode> AllNodes(RootedOutlineNodeCollection nodes)
	{
		foreach (var node in nodes?.AllNodes ?? Array.Empty<RootedSemanticOutlineNode>())
		{
			yield return node;
			foreach (var child in AllNodes(node.ChildNodes))
				yield return child;
		}
	}

	/// <summary>The innermost node whose text contains the position; null when no node does.</summary>
	public RootedSemanticOutlineNode LocateInnermostCoveringNode(SourceCoordinates position) => LocateInnermostCoveringNode(SourceRange.MakeEmpty(position));

	/// <summary>The innermost node whose text contains the whole range; null when no node does.</summary>
	public RootedSemanticOutlineNode LocateInnermostCoveringNode(SourceRange range)
	{
		RootedSemanticOutlineNode found = null;
		var nodes = TopLevelNodes;
		while (nodes != null)
		{
			var next = nodes.AllNodes.FirstOrDefault(n => n.EntireRange.InclusiveStart <= range.InclusiveStart && range.ExclusiveEnd <= n.EntireRange.ExclusiveEnd);
			if (next == null)
				break;
			found = next;
			nodes = next.ChildNodes;
		}
		return found;
	}

	/// <summary>The node that a reference names, following the names on its path from the top of the file; null when there is none.</summary>
	public RootedSemanticOutlineNode LookupNode(VisitableNodeReference reference)
	{
		if (!reference.IsValid)
			return null;
		if (reference.Path.Length == 0)
			return AllNodes(TopLevelNodes).FirstOrDefault(n => n.ToLookup().Equals(reference));
		RootedSemanticOutlineNode found = null;
		var nodes = TopLevelNodes;
		foreach (var name in reference.Path)
		{
			found = nodes?.AllNodes.FirstOrDefault(n => (n.Name.PrimaryName ?? "") == name);
			if (found == null)
				return null;
			nodes = found.ChildNodes;
		}
		return found;
	}
}

/// <summary>A parser of a language that makes the semantic outline of a file.</summary>
public interface ISemanticOutlineParser
{
	/// <summary>The outline of the text; null when it could not be parsed.</summary>
	IReconstructedSemanticOutline ComputeSemanticOutline(ITraceSource input, CancelFlag cancel);
}

