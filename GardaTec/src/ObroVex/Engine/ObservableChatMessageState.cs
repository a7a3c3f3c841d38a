/*
 * Names the run states and message kinds a chat message can report.
 */
namespace ObroVex.Engine
{
	public enum ObservableChatMessageState
	{
		/// <summary>
		/// Zero, so an unset value of this enum reads as None.
		/// </summary>
		None,
		Running,
		Completed,
		Failed,
		IsPrompt,
		IsToolCall,
		IsToolList,
		Cancelled,
	}
}
