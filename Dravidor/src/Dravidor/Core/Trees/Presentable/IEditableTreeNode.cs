namespace Dravidor.Core.Trees.Presentable
{
    public enum RenamingAction
    {
        /// <summary>Shows the name in an edit box.</summary>
        Begin,
        /// <summary>Keeps the edited name.</summary>
        Commit,
        /// <summary>Restores the name it had before editing.</summary>
        Cancel,
    }

    /// <summary>
    /// A tree node that the user can rename in place, delete, and drag onto another node.
    /// </summary>
    public interface IEditableTreeNode
    {
        void RenameItem(RenamingAction action);
        void DeleteItem();
        /// <summary>Moves the node under <paramref name="target"/>; null for the empty space below the nodes.</summary>
        void DragItemTo(IEditableTreeNode target);
    }
}
