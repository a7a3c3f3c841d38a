/*
 * Defines the tool that asks for the stack frames of one thread, chosen by its index in the thread
 * table, or -1 for the current thread.
 */
using Dravidor.Core;
using Dravidor.Core.Tools;
using System.Web;
using DravidorDevTools.Tools.CallableTools;
using DravidorDevTools.Documents;
using ObroVex.Debugger;

static partial class DebugToolCatalog
{
	[ToolGroup("evaluate")]
	public class QueryStackFrames : ReflectedToolCallArgs<IDEControlCallContext>
	{
		[ToolDescription("Thread index in thread table. For 'current thread', use -1 and don't query all threads.")]
		public int ThreadIndex;

		public QueryStackFrames(ToolCallBase callObject) : base(callObject)
		{
		}
	}
}
