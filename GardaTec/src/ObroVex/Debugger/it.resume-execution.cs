using Dravidor.Core;
using Dravidor.Core.Tools;
using System.Web;
using DravidorDevTools.Tools.CallableTools;
using DravidorDevTools.Documents;
using ObroVex.Debugger;

namespace ObroVex.Debugger
{
	[ToolGroup("debugger")]
	public class ResumeCommand : ReflectedToolCallArgs<IDEControlCallContext>, IQueuedCommand, IToolCallHolder
	{
		public ResumeMode Mode;
		public ResumeGranularity Granularity;

		/// <summary>
		/// Replies "queued" as soon as the command is built. The actual resume runs later through
		/// the command queue, so the reply does not mean execution has moved.
		/// </summary>
		public ResumeCommand(ToolCallBase callObject) : base(callObject)
		{
			callObject.CompleteWithText("queued");
		}

		///<summary>Will be set to true if the user requested to step our at the instruction level.</summary>
		public bool TranslatedIsDisassembly => Granularity == ResumeGranularity.Instruction;

		/// <summary>
		/// Resume continues freely. The step modes move by one unit of the chosen granularity.
		/// </summary>
		public enum ResumeMode
		{
			Resume, StepIn, StepOut, StepOver
		}

		public enum ResumeGranularity
		{
			Code, Instruction
		}
	}
}
