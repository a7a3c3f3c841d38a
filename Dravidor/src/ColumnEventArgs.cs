/*
 * Carries a column's index, header text and binding path as event data, built from either an
 * Avalonia DataGridColumn or a HyperGridColumn; a null column, header or binding leaves that field
 * null.
 */
using System;
using Avalonia.Data;
using Dravidor.GUI.Portable.Controls.HyperGrid;

public class ColumnEventArgs : EventArgs
{
	public readonly int ColumnIndex;
	public readonly string BindingPath;
	public readonly string HeaderText;

	public ColumnEventArgs(Avalonia.Controls.DataGridColumn column, int columnIndex)
	{
		ColumnIndex = columnIndex;
		HeaderText = column?.Header?.ToString();
		// Only a DataGridBoundColumn whose Binding is a Binding yields a path; any other column
		// type leaves BindingPath null.
		BindingPath = ((column as Avalonia.Controls.DataGridBoundColumn)?.Binding as Binding)?.Path;
	}

	public ColumnEventArgs(HyperGridColumn column, int columnIndex)
	{
		ColumnIndex = columnIndex;
		HeaderText = column?.Header?.ToString();
		BindingPath = column?.DisplayMemberBinding?.Path;
	}
}
