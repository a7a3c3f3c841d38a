/*
 * A predicate node holding an integer bound, printed as for example "3 >= _p"; it reports itself
 * always true.
 */
using System;

namespace Dravidor.LanguageDrivers.AntlrBased
{
	public sealed class BoundNode : BoundBase
	{
		public readonly int Bound;
		public BoundNode(Context source, int p) : base(source)
		{
			Bound = p;
		}
		public override ValueCategory Category => ValueCategory.Predicate;
		public override bool IsAlwaysTrue => true;

		/// <summary>
		/// Rejects every argument triple, whatever Bound holds.
		/// </summary>
		public override bool Accepts(int a, int b, int c) => false;

		/// <summary>
		/// Builds a new Scope.Slot from Bound on each access.
		/// </summary>
		public Scope.Slot BoundMarker => new Scope.Slot(Bound);
		public override string ToString() => Bound.ToString() + " >= _p";
	}

}
