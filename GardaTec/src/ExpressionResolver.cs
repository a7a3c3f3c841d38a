using System.Linq;

public static class ExpressionResolver
{
	/// <summary>
	/// Evaluators are tried in order and the first non-null result wins. position changes only when
	/// the matcher reports one other than -1. A trigger character is refused unless allowed.
	/// </summary>
	public static CompletionSession TryResolve(bool allowTriggerChar, DebuggerSession session, bool matchSuffix, CompletionContext context, string text, ref int position, char triggerChar)
	{
		if (triggerChar != 0 && !allowTriggerChar)
			return null;

		var evaluators = session.GetServices()?.OfType<IEvaluator>();
		if (evaluators == null)
			return null;

		var matcher = new SuffixMatcher(context, text, position, triggerChar, matchSuffix);
		foreach (var evaluator in evaluators)
		{
			var result = evaluator.Evaluate(matcher);
			if (result != null)
			{
				if (matcher.Position != -1)
					position = matcher.Position;
				return result;
			}
		}

		return null;
	}
}

/// <summary>
/// The text box a watch or graph expression is typed in, where completion is offered.
/// </summary>
public interface CompletionContext
{
}

/// <summary>
/// A list of completions offered for an expression that is being typed, as a debugger service
/// (IEvaluator) starts it.
/// </summary>
public interface CompletionSession
{
}
