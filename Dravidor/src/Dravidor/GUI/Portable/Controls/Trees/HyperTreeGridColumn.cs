/*
 * Marks a grid column whose cells get tree indentation and lines.
 */
using Dravidor.GUI.Portable.Controls.HyperGrid;

namespace Dravidor.GUI.Portable.Controls.Trees
{
	public class HyperTreeGridColumn : HyperGridColumn
	{
	}
}
