namespace DravidorDevTools.Documents
{
	/// <summary>
	/// Selects which errors GetActionableErrorSets collects; the default collects all of them.
	/// </summary>
	public struct ActionableErrorRequest
	{
		public bool ExcludeBuildErrors;
		public bool IncludeParseErrors;
	}

	public enum ActionableReferenceKind
	{
		Error,
		Warning,
	}
}
