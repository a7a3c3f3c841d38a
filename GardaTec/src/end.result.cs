/*
 * Lets the model report an unrecoverable error. The call is completed with ok as soon as it is
 * constructed, and ToUserReport turns the reported text into an action-type message for the user.
 */
using Dravidor.Core;
using System;
using System.Web;
using DravidorDevTools.Tools.CallableTools;
using DravidorDevTools.Documents;
using static ObroVex.Session.SavedAISession.PostprocessingResults.IDEControlSummary;
using ObroVex.Debugger;

[ToolDescription("If you encounter a critical error and cannot proceed further, use this tool to report it, and wait for further instructions.")]
public class ReportCriticalErrorTool : ReflectedToolCallArgs<IDEControlCallContext>
{
	public string ReportText;

	public ReportCriticalErrorTool(ToolCallBase callObject) : base(callObject)
	{
		callObject.CompleteWithText("ok");
	}

	public ModalResponseToUser ToUserReport()
	{
		return new ModalResponseToUser.Basic{ Text = ReportText, Type = Dravidor.Core.StatusReportType.Action };
	}
}
