using System;

namespace DravidorDevTools.Debugging
{
	public enum EvaluationMode
	{
		Default,
	}

	/// <summary>
	/// Evaluates expressions without a running session, for example from the program's symbols
	/// and its initial data.
	/// </summary>
	public interface ExpressionValue3
	{
		DebugValue CreateValue(WatchExpressionRequest request, EvaluationMode mode);
		DebugValue Evaluate(WatchExpressionRequest request, ValueEvaluationFlags flags);
		/// <summary>Whether the watch windows offer a column with this evaluator's values (for a live evaluator).</summary>
		bool IncludeInWatchWindows { get; }
	}

	/// <summary>
	/// A debugger service that offers such an evaluator.
	/// </summary>
	public interface ExpressionValueItem
	{
		ExpressionValue3 GetProvider();
		/// <summary>The evaluator that reads memory while the program runs (a probe's live watch), or null.</summary>
		ExpressionValue3 GetLiveMemorySource();

		ExpressionValue3 GetValueProvider() => GetProvider();
		ExpressionValue3 GetValue() => GetProvider();
	}

	/// <summary>
	/// A root of the Globals or RTOS Objects tree; it shows the values of the expression source of
	/// the current debugger service, or nothing.
	/// </summary>
	public class ValueRootNode
	{
		public ValueRootNode(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public IExpressionSource Source { get; private set; }

		public event EventHandler SourceChanged;

		public void SetSource(IExpressionSource source)
		{
			if (Source == source)
				return;
			Source = source;
			SourceChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
