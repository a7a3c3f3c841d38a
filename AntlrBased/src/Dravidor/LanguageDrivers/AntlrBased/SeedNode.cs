/*
 * A node of kind Seed holding a LeafNode fallback, null until assigned.
 */
namespace Dravidor.LanguageDrivers.AntlrBased
{
	public sealed class SeedNode : KindedNode
	{
		public LeafNode Fallback;
		public override NodeKind Kind => NodeKind.Seed;
	}
}
