/*
 * Restart tool that answers its call with queued as soon as it is constructed, and is marked as a
 * queued command.
 */
using DravidorDevTools.Tools.CallableTools;

namespace ObroVex.Debugger
{
	[ToolGroup("debugger")]
	public class RestartTargetCommand : ReflectedToolCallArgs<IDEControlCallContext>, IQueuedCommand, IToolCallHolder
	{
		public RestartTargetCommand(ToolCallBase callObject) : base(callObject)
		{
			callObject.CompleteWithText("queued");
		}
	}
}
