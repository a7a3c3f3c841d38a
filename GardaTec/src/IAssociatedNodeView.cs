using Dravidor.ObjectSystem;

/// <summary>
/// A toolbar control created by a command: the toolbar keeps it in step with the menu node it
/// stands for.
/// </summary>
public interface IAssociatedNodeView : ICommandResult
{
	IMenuElement AssociatedNode { get; }
}
