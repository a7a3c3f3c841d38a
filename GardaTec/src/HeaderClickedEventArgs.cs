using System;

/// <summary>
/// A click on the header of a column of a list, which sorts the list by that column.
/// </summary>
public class HeaderClickedEventArgs : EventArgs
{
	public HeaderClickedEventArgs(int columnIndex, string sortKey, string columnName = null)
	{
		ColumnIndex = columnIndex;
		SortKey = sortKey;
		ColumnName = columnName ?? sortKey;
	}

	public int ColumnIndex { get; }
	/// <summary>The key the column sorts by (the property its cells show).</summary>
	public string SortKey { get; }
	/// <summary>The name of the column (its header's caption); the sort key when the list gave no name.</summary>
	public string ColumnName { get; }
}
