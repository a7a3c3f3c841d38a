using System;
using Dravidor.Core.Tools;

/// <summary>
/// Shows only the nodes of a tree whose name contains a text (case-insensitively) and colours
/// the matching part; a node whose name does not match stays visible while one of its loaded
/// children matches, so the path to a match is kept. With no text, every node is shown.
/// Add it to a tree with TreeControl.AddFilter and set Filter.
/// </summary>
public class TreeTextFilter<T> : FilterableRoot<T> where T : TreeNodeBase<T>
{
	string _Filter;

	public string Filter
	{
		get => _Filter;
		set
		{
			if (value == _Filter)
				return;
			_Filter = value;
			FilterChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public bool ShowAllNodes => string.IsNullOrEmpty(_Filter);

	public event EventHandler FilterChanged;

	public FilterResult ApplyFilterToNode(T node)
	{
		var result = node.ApplyTextFilter(_Filter);
		if (result.IsVisible)
			return result;
		foreach (var child in node.GetAllNodes(true))
			if (child.ApplyTextFilter(_Filter).IsVisible)
				return FilterResult.FromKind(FilterMatchKind.Default);
		return result;
	}
}
