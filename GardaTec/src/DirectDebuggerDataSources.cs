/*
 * WatchExpression is the root of a watch tree: it evaluates its expression text once against a
 * frame and keeps the outcome, error included. It tracks staleness against a cookie and can be
 * cancelled. ResultNode wraps a value the engine has already produced, typically a member or
 * element read from a parent, and simply returns it.
 */
using System;
using DravidorDevTools.Debugging;

internal class WatchExpression : ValueNodeBase
{
	private WatchExpressionRequest request;
	private IFrameSelector frame;
	private bool isCancelled;
	private ExpressionValue4 cachedValue;
	private readonly int ordinal;
	public ExpansionRule parent;
	private readonly bool notFromCurrentWatch;

	public event EventHandler Cancelled;

	public override string Name => request.UserFriendlyExpression;
	public override string FullName => request.EvaluatableExpression;
	public override WatchExpression RootExpression => this;
	/// <summary>
	/// With no frame, an awaiting placeholder is shown instead of the cached value.
	/// </summary>
	public override ValueInfo Value => frame == null ? new TextDataRenderer("The expression will be evaluated next time the debugger stops", NodeFlag.Awaiting, null, null) : cachedValue.GetValue();

	/// <summary>
	/// &amp;&amp; binds before ||, so a cancelled watch is always stale; otherwise it is stale when
	/// its ordinal is older than the cookie. For example, ordinal 3 against cookie 5 is stale
	/// unless notFromCurrentWatch is set.
	/// </summary>
	public bool IsStale(int currentCookie) => ordinal < currentCookie && !notFromCurrentWatch || isCancelled;

	public WatchExpression(DebugSession2 host, WatchExpressionRequest request, IFrameSelector frame, int ordinal, ExpansionRule parent = null, bool notFromCurrentWatch = false) : base(host, false)
	{
		this.request = request;
		this.frame = frame;
		this.ordinal = ordinal;
		this.parent = parent;
		this.notFromCurrentWatch = notFromCurrentWatch;

		// Assigning RequestedFields during construction goes through the setter, which queues this
		// node with the host.
		if (this.parent?.WantsValue() ?? false)
			RequestedFields |= FieldFlags.Value;

		if (this.parent?.WantsChildren() ?? false)
			RequestedFields |= FieldFlags.Children;
	}

	protected override ExpressionValue4 Evaluate(IDebugSession session, IRunnableOperation operation)
	{
		if (!isEvaluated)
		{
			// The flag is set before evaluating, so a failure is cached as an error value and is
			// not retried.
			isEvaluated = true;

			try
			{
				// When the session has no data access, the cached value is the default.
				cachedValue = session.GetDataAccess()?.EvaluateExpression(operation.Status, frame, request.EvaluatableExpression, ValueFormattingMode.Default) ?? default(ExpressionValue4);
			}
			catch (Exception ex)
			{
				cachedValue = ErrorResult(ex, request.UserFriendlyExpression);
			}
		}
		return cachedValue;
	}

	internal void Cancel()
	{
		isCancelled = true;
		// The flag is set before the event is raised, so handlers already see IsStale as true.
		Cancelled?.Invoke(this, EventArgs.Empty);
	}
}

internal partial class ResultNode : ValueNodeBase
{
	private readonly WatchExpression expression;
	private readonly ExpressionValue4 result;

	public override WatchExpression RootExpression => expression;

	/// <summary>The name the result was evaluated under (the member or element it is).</summary>
	public override string Name => result.GetName();
	/// <summary>The expression that evaluates to the result, or the root watch's expression when the engine gave none.</summary>
	public override string FullName => result.GetExpression() ?? expression?.FullName;
	public override ValueInfo Value => result.GetValue();

	public ResultNode(DebugSession2 host, WatchExpression expression, ExpressionValue4 result) : base(host, false)
	{
		this.expression = expression;
		this.result = result;
	}

	/// <summary>
	/// No session call is made; the value fixed at construction is returned each time.
	/// </summary>
	protected override ExpressionValue4 Evaluate(IDebugSession session, IRunnableOperation operation)
	{
		return result;
	}
}
