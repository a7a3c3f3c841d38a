/*
 * A ScopeBase that also keeps an outer Scope, a depth and a root flag, and gives each instance its
 * own new Tracker.
 */
namespace Dravidor.LanguageDrivers.AntlrBased
{
	public class ScopeContext : ScopeBase
	{
		public readonly Scope Outer;
		public readonly int Depth;
		public readonly bool IsRoot;
		/// <summary>
		/// ruleDepth goes to the base, while depth is stored here as Depth.
		/// </summary>
		public ScopeContext(int ruleDepth, Options vars, int newLabel, int nextLabel, Scope outer, bool isRoot, int depth, bool allowVarCastingWhenNecessary)
			: base(ruleDepth, new Tracker(), vars, newLabel, nextLabel, allowVarCastingWhenNecessary)
		{
			Outer = outer;
			IsRoot = isRoot;
			Depth = depth;
		}
	}
}
