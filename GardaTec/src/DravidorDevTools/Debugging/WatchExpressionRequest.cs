namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// An expression that a watch, the locals or the AI assistant asks the debugger to evaluate:
	/// the text as the user wrote it and, when a language service rewrote it before evaluation
	/// (macros expanded, for example), the rewritten text.
	/// </summary>
	public readonly struct WatchExpressionRequest
	{
		public WatchExpressionRequest(string expression) : this(expression, null)
		{
		}

		public WatchExpressionRequest(string expression, string preprocessedExpression)
		{
			Expression = expression;
			PreprocessedExpressionIfDifferent = preprocessedExpression != expression ? preprocessedExpression : null;
		}

		public string Expression { get; }
		public string PreprocessedExpressionIfDifferent { get; }

		public string UserFriendlyExpression => Expression;
		public string EvaluatableExpression => PreprocessedExpressionIfDifferent ?? Expression;

		public override string ToString() => Expression;
	}
}
