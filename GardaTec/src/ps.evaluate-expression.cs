/*
 * Defines the tool that evaluates an expression in a chosen frame and thread, and the tool that
 * lists the children of a previously recorded expression by its ID.
 */
using DravidorDevTools.Tools.CallableTools;
using ObroVex.Debugger;

static partial class DebugToolCatalog
{
	[ToolGroup("evaluate")]
	public class EvaluateExpression : ReflectedToolCallArgs<IDEControlCallContext>
	{
		public string Expression;
		[ToolDescription("Zero-based frame index. Optional.")]
		public int FrameIndex;
		public int ThreadIndex = -1;

		public EvaluateExpression(ToolCallBase callObject) : base(callObject)
		{
		}
	}

	[ToolGroup("evaluate")]
	public class GetExpressionChildren : ReflectedToolCallArgs<IDEControlCallContext>
	{
		public int RecordedExpressionID;

		public GetExpressionChildren(ToolCallBase callObject) : base(callObject)
		{
		}
	}
}
