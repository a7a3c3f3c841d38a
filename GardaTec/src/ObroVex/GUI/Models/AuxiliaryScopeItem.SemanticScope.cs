using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

namespace ObroVex.GUI.Models
{
	public abstract partial class AuxiliaryScopeItem
	{
		/// <summary>
		/// A scope of a source file (a symbol or the whole file) that the scope list of an AI request
		/// holds, with the outline node it resolves to once the file is parsed.
		/// </summary>
		public class SemanticScope : AuxiliaryScopeItem
		{
			readonly ContextScopeViewModel _Owner;
			PersistentScope _Scope;

			public SemanticScope(ContextScopeViewModel owner, PersistentScope scope, RootedSemanticOutlineNode node)
			{
				_Owner = owner;
				_Scope = scope;
				OutlineItem = node;
			}

			public RootedSemanticOutlineNode OutlineItem { get; private set; }

			/// <summary>The AI session whose request the scope belongs to.</summary>
			public AiEditSession Session => _Owner.session;

			public ResolvedReference2 Key => _Scope.ComputeKey();
			public PersistentScopeOrigin Origin => _Scope.Origin;
			public bool IsDeterministicReference => _Scope.Origin is PersistentScopeOrigin.DeterministicReference;
			public int StepIndex => _Scope.AddedAtStep;
			public DocumentPath Document => _Scope.FilePath;

			public ReferencedNodeQuotingMode QuotingMode
			{
				get => _Scope.Mode;
				set => _Scope.Mode = value;
			}

			public override string Name => OutlineItem?.ToString() ?? _Scope.ToString();

			/// <summary>
			/// Only scopes added at the request's current step may be taken out again.
			/// </summary>
			public override bool CanBeRemoved => StepIndex == _Owner.session.CurrentStepIndex;

			public override PersistentScope GetScope() => _Scope;

			public void SetNode(RootedSemanticOutlineNode node) => OutlineItem = node;

			/// <summary>
			/// Opens the scope's file at its symbol (at its start when the symbol is not resolved).
			/// </summary>
			public void Select(IWorkspaceContext host)
			{
				var location = OutlineItem?.PrimaryLocation;
				host.Open(_Scope.FilePath, location?.Line ?? -1, location?.CharOffset ?? -1, null, true);
			}
		}
	}
}
