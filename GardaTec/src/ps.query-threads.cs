/*
 * Defines the tool that asks for every thread, meant only for when threads other than the one that
 * caused the stop are needed.
 */
using Dravidor.Core;
using System.Web;
using DravidorDevTools.Tools.CallableTools;
using DravidorDevTools.Documents;
using ObroVex.Debugger;

static partial class DebugToolCatalog
{
	[ToolGroup("evaluate")]
	[ToolDescription("Returns all threads. Only use when need information about threads other than the thread that caused the stop.")]
	public class QueryThreads : ReflectedToolCallArgs<IDEControlCallContext>
	{
		public QueryThreads(ToolCallBase callObject) : base(callObject)
		{
			DebugLog.ReportIncomplete("Impl this");
		}
	}
}
