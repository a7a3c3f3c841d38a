using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Coordinates;

namespace DravidorDevTools.Parsing.SemanticOutline
{
	/// <summary>
	/// A node of a semantic outline as the outline views, the go-to dialog and the augmenters see
	/// it: the parsed node, its diff state against the last version, and its child nodes wrapped the
	/// same way when first asked for.
	/// </summary>
	public class PresentableSemanticOutlineNode : TreeNodeBase<PresentableSemanticOutlineNode>
	{
		readonly Func<RootedSemanticOutlineNode, object> _IconSelector;
		DiffTextKind _DiffState;

		public PresentableSemanticOutlineNode(RootedSemanticOutlineNode innerNode, PresentableSemanticOutlineNode parent, Func<RootedSemanticOutlineNode, object> iconSelector, SemanticOutline2 outline = null)
			: base(innerNode?.Name.UserFriendlyName)
		{
			InnerNode = innerNode;
			Parent = parent;
			Outline = outline ?? parent?.Outline;
			_IconSelector = iconSelector;
			Icon = innerNode == null ? null : iconSelector?.Invoke(innerNode);
		}

		public RootedSemanticOutlineNode InnerNode { get; }
		/// <summary>The outline of the document the node belongs to (its editor and its review).</summary>
		public SemanticOutline2 Outline { get; }
		public PresentableSemanticOutlineNode Parent { get; }
		public object Icon { get; }

		public DiffTextKind DiffState
		{
			get => _DiffState;
			set
			{
				if (_DiffState == value)
					return;
				_DiffState = value;
				OnPropertyChanged(nameof(DiffState));
				OnPropertyChanged(nameof(HasChanges));
			}
		}

		/// <summary>
		/// True when this node or one of the children loaded so far differs from the last version.
		/// </summary>
		public bool HasChanges => DiffState != DiffTextKind.Unchanged || GetAllNodes(true).Any(n => n.DiffState != DiffTextKind.Unchanged);

		public override bool HasChildren => InnerNode?.ChildNodes?.AllNodes?.Any() == true;

		/// <summary>
		/// The child nodes; empty for a leaf, so a walk over the tree can recurse without checking.
		/// </summary>
		public IEnumerable<PresentableSemanticOutlineNode> ChildrenIfCanRecurse => HasChildren ? GetChildren() : Enumerable.Empty<PresentableSemanticOutlineNode>();

		protected override void LoadInitialChildren(ChildCollection<PresentableSemanticOutlineNode> children)
		{
			foreach (var child in InnerNode.ChildNodes.AllNodes)
				children.Add(new PresentableSemanticOutlineNode(child, this, _IconSelector));
		}

		/// <summary>
		/// Where the node's symbol starts in the document.
		/// </summary>
		public SourceCoordinates ComputeLocation() => InnerNode?.PrimaryLocation ?? SourceCoordinates.Invalid;

		/// <summary>Moves the document's caret to the node's symbol.</summary>
		public void GoToLocation() => Outline?.Navigate(ComputeLocation());

		/// <summary>Accepts (or, with revert, undoes) the reviewed changes inside the node.</summary>
		public void CompleteChanges(bool revert) => Outline?.CompleteChanges(this, revert);
	}
}
