using System.Collections.Generic;
using Dravidor.Core.Tools;

namespace Dravidor.GUI.Portable
{
    /// <summary>A node of a tree shown by the tree controls.</summary>
    public interface TreeNode
    {
        string Name { get; }
        bool HasChildren { get; }
        IEnumerable<TreeNode> Children { get; }
    }

    /// <summary>A tree node that can be expanded to show its children.</summary>
    public interface IExpandable
    {
        bool IsExpanded { get; }
        bool GetIsExpanded();
        /// <summary>Expands or collapses the node; <paramref name="source"/> tells what asked for it.</summary>
        void SetIsExpandedFromGUIThread(bool expanded, ExpandSource source);
        /// <summary>Where the node stands in the tree, for drawing its lines.</summary>
        TreeHierarchyItemLayout GetTreeHierarchyLayout(TreeLayoutPass pass);
    }
}
