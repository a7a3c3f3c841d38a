/// <summary>
/// Shows a fixed name and display value, such as a chunk header or a truncation notice. Evaluate
/// returns the default, which has no handle, so its children come only from a CreateChildren
/// override.
/// </summary>
internal class MessageNode : ValueNodeBase
{
	private readonly WatchExpression expression;
	private readonly string name;
	private readonly ValueInfo value;

	public override string Name => name;
	public override string FullName => null;
	public override WatchExpression RootExpression => expression;
	public override ValueInfo Value => value;

	public MessageNode(DebugSession2 host, WatchExpression expression, string name, ValueInfo value) : base(host, false)
	{
		this.expression = expression;
		this.name = name;
		this.value = value;
	}

	protected override ExpressionValue4 Evaluate(IDebugSession session, IRunnableOperation operation)
	{
		return default(ExpressionValue4);
	}
}
