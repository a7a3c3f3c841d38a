/*
 * Attaches matching semantic-outline nodes to symbol lookup groups, where each group is tied to
 * one line of a file. Create builds one group per LocalSymbolSet. Refresh parses the file's text,
 * and ProcessNodes walks the outline depth-first while a scope stack tracks the enclosing nodes.
 * The groups are sorted by line and consumed once through the currentIndex cursor. That cursor is
 * not reset, so each group is handled only by the first Refresh run on an instance.
 */
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing;
using DravidorDevTools.Parsing.SemanticOutline;
using System;
using System.Collections.Generic;
using System.Linq;

public class OutlineBuilder : ILookupBuilder
{
	public OutlineBuilder(ISemanticOutlineParser tree, SymbolLookupGroup[] allNodes, string text)
	{
		parser = tree;
		// OrderBy is stable, so groups on the same line keep their input order.
		sortedNodes = allNodes.OrderBy(n => n.Position.Line).ToArray();
		sourceText = text;
	}

	public static ILookupBuilder Create(FileSnapshot workingFile, LocalSymbolSet[] allNodes)
	{
		// Returns null when there is no snapshot or no parser, so callers must handle a missing
		// builder.
		if (workingFile?.Parser == null)
			return null;

		List<SymbolLookupGroup> exportedNodes = new List<SymbolLookupGroup>();
		// A null set list counts as empty. Each group gets column -1, only its line is used for
		// matching, and the group is registered on its set through AddGroup.
		foreach (var node in allNodes ?? Array.Empty<LocalSymbolSet>())
			exportedNodes.Add(node.AddGroup(new SymbolLookupGroup(node.Token, workingFile.SourceInfo.Path, new SourceCoordinates(node.Line, -1), node.LookupKind)));
		return new OutlineBuilder(workingFile.Parser, exportedNodes.ToArray(), workingFile.Text);
	}

	void ILookupBuilder.Run(TaskContext context) => Refresh(context);

	public void Refresh(TaskContext context)
	{
		IReconstructedSemanticOutline outline = parser.ComputeSemanticOutline(new ITraceSource(sourceText, -1), context);
		// A null outline attaches nothing and leaves the cursor where it was.
		if (outline == null)
			return;
		var wrapped = WrappedSemanticOutline.Wrap(outline);
		ProcessNodes(wrapped.TopLevelNodes);
	}

	void ProcessNodes(RootedOutlineNodeCollection collection)
	{
		// Children are processed before their parent's own matching, so groups on lines inside a
		// child are consumed by the deeper node first.
		foreach (var node in collection.AllNodes)
		{
			var children = node.ChildNodes;
			if (children?.HasNodes == true)
			{
				try
				{
					// The pushed scope's parent is the current top of the stack; the finally block
					// pops it even if processing the children throws.
					scopeStack.Add(new OutlineScope(node, scopeStack.LastOrDefault()));
					ProcessNodes(children);
				}
				finally
				{
					scopeStack.RemoveAt(scopeStack.Count - 1);
				}
			}

			while (currentIndex < sortedNodes.Length)
			{
				var range = node.EntireRange;
				int targetLine = sortedNodes[currentIndex].Position.Line;
				if (targetLine > range.ExclusiveEnd.Line)
					break;

				OutlineScope localCodeElement;
				if (targetLine < range.InclusiveStart.Line)
					localCodeElement = FindEnclosingScope(targetLine);
				else
					localCodeElement = new OutlineScope(node, scopeStack.LastOrDefault());

				// With no enclosing scope the group is still consumed but gets no results.
				localCodeElement?.AttachToken(sortedNodes[currentIndex]);
				currentIndex++;
			}
		}
	}

	/// <summary>
	/// Searches from the innermost scope outward and returns the first one that starts on or before
	/// the line; with an empty stack the result is null.
	/// </summary>
	OutlineScope FindEnclosingScope(int line)
	{
		for (int i = scopeStack.Count - 1; i >= 0; i--)
			if (line >= scopeStack[i].Range.InclusiveStart.Line)
				return scopeStack[i];
		return null;
	}

	public class OutlineScope
	{
		public OutlineScope(RootedSemanticOutlineNode node, OutlineScope parent)
		{
			Node = node;
			Parent = parent;
			Range = node.EntireRange;
			Name = node.Name.PrimaryName;
		}

		public readonly RootedSemanticOutlineNode Node;
		public readonly OutlineScope Parent;

		public readonly SourceRange Range;
		public readonly string Name;
		public RootedSemanticOutlineNode[] GetChildrenByName(string symbol)
		{
			// Built once on first use; nodes with a null name are grouped under the empty string.
			if (childrenByName == null)
				childrenByName = Node.ChildNodes.AllNodes.EnsureNotNull().GroupBy(n => n.Name.PrimaryName ?? "").ToDictionary(g => g.Key, g => g.ToArray());
			return childrenByName.GetOrDefault(symbol);
		}

		public void AttachToken(SymbolLookupGroup info)
		{
			// Walks outward through the parents. At each level, a scope whose own name matches
			// adds one case for its node; failing that, children with the name add one case each.
			// Either way the walk stops, and if no level matches nothing is added.
			for (var p = this; p != null; p = p.Parent)
			{
				if (p.Name == info.Name)
				{
					info.AddCase(new TestCase(info.Kind, null, default, p.Node.Name.UserFriendlyName)).AddResult(new SourceLocation2(info.Document, p.Node.PrimaryLocation, p.Node.ToLookup()));
					break;
				}
				else
				{
					var cld = p.GetChildrenByName(info.Name);
					if (cld != null)
					{
						foreach (var c in cld)
							info.AddCase(new TestCase(info.Kind, null, default, c.Name.UserFriendlyName)).AddResult(new SourceLocation2(info.Document, c.PrimaryLocation, c.ToLookup()));
						break;
					}
				}
			}
		}

		Dictionary<string, RootedSemanticOutlineNode[]> childrenByName;
	}

	private readonly ISemanticOutlineParser parser;
	private readonly SymbolLookupGroup[] sortedNodes;
	private readonly string sourceText;
	/// <summary>
	/// Index of the next unconsumed group in sortedNodes; it only ever grows.
	/// </summary>
	int currentIndex;
	/// <summary>
	/// Enclosing outline scopes of the node being processed, innermost last.
	/// </summary>
	List<OutlineScope> scopeStack = new List<OutlineScope>();
}
