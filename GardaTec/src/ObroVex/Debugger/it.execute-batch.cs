/*
 * Tool argument holder for a debugger batch execution request; it declares no arguments of its
 * own.
 */
using Dravidor.Core;
using Dravidor.Core.BinaryFiles;
using System.Web;
using DravidorDevTools.Tools.CallableTools;
using DravidorDevTools.Documents;
using ObroVex.Debugger;

namespace ObroVex.Debugger
{
	[ToolGroup("debugger")]
	public class ExecuteBatchRequest : ReflectedToolCallArgs<IDEControlCallContext>
	{
		public ExecuteBatchRequest(ToolCallBase callObject) : base(callObject)
		{
		}
	}
}
