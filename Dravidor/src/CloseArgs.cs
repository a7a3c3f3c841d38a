/*
 * Carries the clicked bar button, its dialog button info and an integer code to whoever handles
 * closing.
 */
using System;
using Dravidor.GUI.Portable.Controls.Basic;

public class CloseArgs:EventArgs
{
	public readonly CommonBarButton Button;
	public readonly IDialogButton Info;
	public readonly int Code;

	public CloseArgs(CommonBarButton button,IDialogButton info,int code)
	{
		Button = button;
		Info = info;
		Code = code;
	}

}
