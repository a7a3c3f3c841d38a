namespace DravidorDevTools.Tools.CallableTools
{
	/// <summary>
	/// How a tool call that the AI assistant made has ended; 0 means it has not ended yet.
	/// Success, Succeeded and Complete, and Error, Failure and Failed, are the spellings that
	/// different callers use for the same two outcomes.
	/// </summary>
	public enum ToolCompletionStatus
	{
		Success = 1,
		Error = 2,
		Succeeded = Success,
		Complete = Success,
		Failure = Error,
		Failed = Error,
	}
}
