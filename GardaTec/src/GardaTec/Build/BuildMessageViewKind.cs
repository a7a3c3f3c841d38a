/*
 * Ways the build message list can be presented.
 */
namespace GardaTec.Build
{
	public enum BuildMessageViewKind
	{
		Plain,
		Smart,
		ByFile,
		ByMessage,
	}
}
