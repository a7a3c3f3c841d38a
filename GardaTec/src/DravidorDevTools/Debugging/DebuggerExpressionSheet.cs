using System.Collections.Generic;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// A named sheet of watch expressions (a watch window preset), as it is saved with the
	/// workspace's state (WorkspaceStateCache.ExpressionSheets).
	/// </summary>
	public class DebuggerExpressionSheet
	{
		public string Name;
		public List<ExpressionNode> Expressions = new List<ExpressionNode>();

		/// <summary>One expression of the sheet; Name is the expression as the user typed it.</summary>
		public class ExpressionNode
		{
			public string Name;
		}
	}
}
