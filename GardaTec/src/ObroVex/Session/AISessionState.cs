/*
 * States of an AI session; Inactive is the zero default.
 */
namespace ObroVex.Session
{
	public enum AISessionState
	{
		Inactive,
		Running,
		Reviewing,
		Failed,
		RawChat,
		PendingScopeAnalysis,
	}
}
