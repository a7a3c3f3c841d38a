using DravidorDevTools.Parsing.SemanticOutline;

namespace ObroVex.GUI.Models
{
	/// <summary>
	/// A scope in the list of scopes an AI request sees besides its primary one. The kinds of
	/// scope are nested classes, declared with the views that make them.
	/// </summary>
	public abstract partial class AuxiliaryScopeItem
	{
		public abstract string Name { get; }

		/// <summary>The user may take the scope out of the request.</summary>
		public virtual bool CanBeRemoved => true;

		public abstract PersistentScope GetScope();

		/// <summary>Opens the scope's file in the IDE (an item that knows a better place overrides this).</summary>
		public virtual void Go(IWorkspaceContext host)
		{
			var scope = GetScope();
			if (scope.IsValid)
				host.Open(scope.FilePath);
		}

		public override string ToString() => Name;
	}
}
