using System;

/// <summary>
/// A tree node whose expanded state is remembered by its persistent path: it tells when the user
/// expands or collapses it, and whether it starts expanded.
/// </summary>
public interface IExpandableNode
{
	string FullPath { get; }
	bool IsDefaultExpanded { get; }
	event TypedEventHandler<IExpandableNode, EventArgs> NodeExpandedChangedByUser;
}
