/*
 * A checkable node with a plain stored name; setting the name changes nothing else, and each group
 * registers with the model's change listener when built.
 */
using System.Runtime.CompilerServices;
using Dravidor.Core.Tools;
using GardaTec.Debugging.Tracing.ToolWindows;

public class TracepointGroup : CheckableNode, ITracepointGroupNode, ITracepointNodeBase
{
	string _name;
	public override string EditableName
	{
		get => _name;
		set => _name = value;
	}

	public TracepointGroup(TracepointTree model, TreeNodeBase2 parent, string name) : base(model, parent)
	{
		EditableName = name;
		model.ChangeListener.RegisterNewStateCollector(this);
	}
}
