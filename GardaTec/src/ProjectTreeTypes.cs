global using DocumentMovedEventArgs = DocumentRenamedEventArgs;
using System;
using System.Collections.Generic;
using DravidorDevTools.Documents;

/// <summary>A tree model that a tree view shows as a flat list of its visible nodes (rebuilt when the filter or the expansion changes).</summary>
public interface ITreeDataSource<T>
{
	IEnumerable<ICheckableNode> LinearNodeCollection { get; }
}

/// <summary>A model that knows which of its nodes is selected.</summary>
public interface ISelectedNodeSource
{
	ICheckableNode GetSelectedNode();
}
