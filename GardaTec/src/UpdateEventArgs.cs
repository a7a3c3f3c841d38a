/*
 * Carries a verb and a file name with an update notification; a handler can set IsHandled to mark
 * it as dealt with.
 */
using System;

public class UpdateEventArgs : EventArgs
{
	public readonly string verb;
	public readonly string fileName;
	private bool isHandled;

	public UpdateEventArgs(string verb, string fileName)
	{
		this.verb = verb;
		this.fileName = fileName;
	}

	public bool IsHandled
	{
		get { return isHandled; }
		set { isHandled = value; }
	}
}
