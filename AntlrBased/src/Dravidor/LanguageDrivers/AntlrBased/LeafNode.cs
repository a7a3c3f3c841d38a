/*
 * Gives a LeafBase node the kind NodeKind.Leaf and adds nothing else.
 */
namespace Dravidor.LanguageDrivers.AntlrBased
{
	public sealed class LeafNode : LeafBase
	{
		public override NodeKind Kind => NodeKind.Leaf;
	}

}
