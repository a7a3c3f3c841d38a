/*
 * Declares the debugger tool catalog and its breakpoint-adding tool, whose arguments are a source
 * file name and a line, grouped with the instrument tools.
 */
using Dravidor.Core;
using System.IO;
using System.Web;
using DravidorDevTools.Tools.CallableTools;
using DravidorDevTools.Documents;
using ObroVex.Debugger;


[ToolGroup("debugger")]
public static partial class DebugToolCatalog
{
	///<summary>Adds a breakpoint at the specified source file line.</summary>
	[ToolGroup("instrument")]
	public class AddBreakpoint : ReflectedToolCallArgs<IDEControlCallContext>
	{
		public string File;
		public int Line;

		public AddBreakpoint(ToolCallBase callObject) : base(callObject)
		{
		}
	}
}
