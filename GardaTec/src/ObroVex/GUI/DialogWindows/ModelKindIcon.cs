/*
 * Kinds of model location, with Unknown as the zero default.
 */
#nullable enable

namespace ObroVex.GUI.DialogWindows
{
	public enum ModelKindIcon
	{
		Unknown,
		Local,
		Network,
		Cloud,
		Evaluation,
	}
}
