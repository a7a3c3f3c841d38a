/*
 * AI tool windows, registered with IconEnum under Tool Windows/AI with 16.
 */
using Dravidor.Core.Settings;
using Dravidor.ObjectSystem;

namespace ObroVex.GUI.ToolWindows
{
	[IconEnum("Tool Windows/AI", 16)]
	public enum AIToolWindowType
	{
		[VisibleCommand("_Windows/AI _Session")]
		AdvancedLinearSession = 1,
		[VisibleCommand("_Windows/_Diagnostics")]
		Diagnostics = 2,
		[VisibleCommand("_Windows/Advanced Context")]
		ContextFineTuning = 3,
		/// <summary>
		/// Unlike the other three, RegexTesting has no VisibleCommand.
		/// </summary>
		RegexTesting = 4,
	}
}
