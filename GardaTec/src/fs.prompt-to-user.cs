/*
 * Lets the model ask the user to do something outside the debugger. Construction completes the
 * call with ok at once, and ToUserPrompt wraps the requested action text as an action-type message
 * for display.
 */
using System;
using System.Collections.Concurrent;
using Dravidor.Core;
using Dravidor.Core.Tools;
using DravidorDevTools.Tools.CallableTools;
using DravidorDevTools.Tools;
using DravidorDevTools.Documents;
using ObroVex.Augmentations;
using ObroVex.Debugger;
using ObroVex.Session;
using static ObroVex.Session.SavedAISession.PostprocessingResults.IDEControlSummary;

[ToolDescription("If I need to do something outside the debugger to trigger the problem, use this tool to ask me to do it.")]
public class AskUserActionTool : ReflectedToolCallArgs<IDEControlCallContext>
{
	public string UserActionText;

	public AskUserActionTool(ToolCallBase callObject) : base(callObject)
	{
		callObject.CompleteWithText("ok");
	}

	public ModalResponseToUser ToUserPrompt()
	{
		return new ModalResponseToUser.Basic{ Text = UserActionText, Type = Dravidor.Core.StatusReportType.Action};
	}
}
