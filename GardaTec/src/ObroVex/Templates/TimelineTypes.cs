/*
 * Timeline kinds; for snippet filters, All is ReadOnly | Writable (1 | 2 = 3).
 */
namespace ObroVex.Templates
{
	public enum AISessionTimelineType
	{
		Editing,
		ContextDiscovery,
		Auxiliary,
	}

	public enum AuxiliarySnippetFilter
	{
		ReadOnly = 1,
		Writable = 2,
		All = 3,
	}
}
