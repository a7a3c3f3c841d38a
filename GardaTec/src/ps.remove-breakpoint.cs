/*
 * Defines the tool that removes a breakpoint identified by its number rather than by file and
 * line.
 */
using Dravidor.Core;
using System.Web;
using DravidorDevTools.Tools.CallableTools;
using DravidorDevTools.Documents;
using ObroVex.Debugger;

static partial class DebugToolCatalog
{
	///<summary>Removes a breakpoint with the specified number.</summary>
	[ToolGroup("instrument")]
	public class RemoveBreakpoint : ReflectedToolCallArgs<IDEControlCallContext>
	{
		public int Number;

		public RemoveBreakpoint(ToolCallBase callObject) : base(callObject)
		{
		}
	}
}
