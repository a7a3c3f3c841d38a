/*
 * Token counts, chat service driver flags and chat message origins.
 */
using System;

namespace ObroVex.Interfaces
{
	public struct AccumulatedTokenCounts
	{
		public int PromptTokens;
		public int ResponseTokens;
	}

	/// <summary>
	/// Values are powers of two so they combine; NeedsAPIKey | FixedEndpoint is 5.
	/// </summary>
	[Flags]
	public enum ChatCompletionServiceDriverFlags
	{
		None = 0,
		NeedsAPIKey = 1,
		CanRunLocally = 2,
		FixedEndpoint = 4,
	}

	public enum ChatMessageOrigin
	{
		System,
		User,
		AI,
		Tool,
	}
}
