/*
 * Defines the empty call context used as the type parameter of the IDE control tools. It also
 * defines the tool through which the model sends a self-contained edit request, which per its
 * description is the only conversation text the editing side sees besides the relevant code.
 */
using Dravidor.Core;
using System.Linq;
using System.Web;
using DravidorDevTools.Tools.CallableTools;
using DravidorDevTools.Documents;
using ObroVex.Debugger;

namespace ObroVex.Debugger
{
	public class IDEControlCallContext
	{
	}

	[ToolDescription("When you have all the necessary context, use this tool to request the code edit.")]
	public class RequestCodeEdit : ReflectedToolCallArgs<IDEControlCallContext>
	{
		[ToolDescription("Detailed request, explaining what exactly should be edited. You can mention symbol names, but not the line numbers. The editing side will only see the relevant code and this request, so it must include the relevant information from the entire conversation.")]
		public string EditRequest;

		public RequestCodeEdit(ToolCallBase callObject) : base(callObject)
		{
		}
	}

}
