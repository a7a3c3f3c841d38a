/*
 * Holds the AI editor's context discovery iteration count, starting at one.
 */
using System.ComponentModel;

namespace ObroVex.Settings
{
	[DisplayName("AI Editor")]
	public class AIEditingSettings
	{
		public int ContextDiscoveryIterationCount = 1;
	}
}
