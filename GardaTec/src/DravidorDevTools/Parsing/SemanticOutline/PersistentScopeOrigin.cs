using DravidorDevTools.Documents;

namespace DravidorDevTools.Parsing.SemanticOutline
{
	/// <summary>
	/// Why a scope is in an AI session: asked for by the user, found by the model, brought in by
	/// the references of another scope... A stronger origin replaces a weaker one for the same
	/// scope; a scope with no origin was chosen by the user and counts as the strongest (100).
	/// </summary>
	public abstract class PersistentScopeOrigin
	{
		public abstract int Strength { get; }

		/// <summary>The user tagged the scope in the prompt.</summary>
		public class PromptTag : PersistentScopeOrigin
		{
			public string Tag;
			public override int Strength => 90;
		}

		/// <summary>The scope came with a scope imported from an earlier step or template.</summary>
		public class ImportedScope : PersistentScopeOrigin
		{
			public override int Strength => 80;
		}

		/// <summary>An error or warning the user asked to fix is in the scope.</summary>
		public class ActionableReference : PersistentScopeOrigin
		{
			public override int Strength => 60;
		}

		/// <summary>The request named an offset of the file, which the scope covers.</summary>
		public class OffsetBasedRequest : PersistentScopeOrigin
		{
			public override int Strength => 50;
		}

		/// <summary>The model asked for the scope.</summary>
		public class ModelDrivenDiscovery : PersistentScopeOrigin
		{
			public override int Strength => 40;
		}

		/// <summary>The model created the symbol the scope is.</summary>
		public class AICreatedSymbol : PersistentScopeOrigin
		{
			public override int Strength => 30;
		}

		/// <summary>A symbol that a scope of <see cref="PrimaryDocument"/> refers to, found by following its references.</summary>
		public class DeterministicReference : PersistentScopeOrigin
		{
			public DocumentPath PrimaryDocument;
			public override int Strength => 20;
		}
	}
}
