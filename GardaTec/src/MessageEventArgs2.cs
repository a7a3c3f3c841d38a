/*
 * Event arguments carrying a single read-only message string set at construction.
 */
using System;

public class MessageEventArgs2 : EventArgs
{
	public readonly string Message;
	public MessageEventArgs2(string m) { Message = m; }
}
