namespace DravidorDevTools.Parsing.SemanticOutline
{
	public abstract partial class ReferencedNodeQuotingMode
	{
		/// <summary>
		/// The node is quoted in brief: its declaration, without the body, so the model knows it
		/// exists and how to use it. It quotes less than Full; all Brief modes are alike.
		/// </summary>
		public sealed class Brief : ReferencedNodeQuotingMode
		{
			protected override int Rank => 1;

			public override bool Equals(object obj) => obj is Brief;
			public override int GetHashCode() => 1;
			public override string ToString() => "Brief";
		}
	}
}
