namespace DravidorDevTools.Debugging.Recording
{
	/// <summary>
	/// A graph of debugged expressions over time, as it is saved with the workspace's state
	/// (WorkspaceStateCache.ExpressionGraphs); Name is the graph's title, Expressions what it plots.
	/// </summary>
	public class DebuggerExpressionGraph
	{
		public string Name;
		public System.Collections.Generic.List<DebuggerExpressionSheet.ExpressionNode> Expressions = new System.Collections.Generic.List<DebuggerExpressionSheet.ExpressionNode>();
	}
}
