/*
 * Turns one debugger expression into a display node for a variable tree. Each ExpressionNode holds
 * the expression, its evaluator and its parent node, and it works out its full expression name
 * lazily from that parent chain. BuildNode picks the flags, the icon category and the extra views,
 * then wraps the value in a NodeValue. Integral values use a subclass that exposes the raw bits,
 * the size and whether the value is a pointer. The text and byte views keep their node so they can
 * later read the raw string or evaluate an address through it.
 */
using Dravidor.Core.BinaryFiles;
using DravidorDevTools.Tools;
using System;
using System.Collections.Generic;
using VisualGDBExpressions;

class ExpressionNode : ValueNodeBase
{
	public readonly IExpression Expression;
	public readonly ExpressionNode Parent;
	public readonly EvaluationContext Evaluator;
	/// <summary>
	/// Filled by the first GetFullName call and never cleared afterwards.
	/// </summary>
	string ExpressionName;
	public ExpressionNode(IExpression expression, EvaluationContext evaluator, ExpressionNode parent) 
	{
		Expression = expression;
		Parent = parent;
		Evaluator = evaluator;
	}

	public string GetFullName()
	{
		return ExpressionName ?? (ExpressionName = ComputeExpressionName());
	}

	private string ComputeExpressionName()
	{
		var name = Expression.TryGetFullName();
		if (name != null)
			return name;
		// When the expression has no full name of its own, the name is built from the parent's
		// full name and the parent expression. A deep child therefore resolves every ancestor's
		// name first; a root passes null for both.
		return NameBuilder.CombineRelativeGDBExpressions(Parent?.GetFullName(), Expression.ShortName, Parent?.Expression);
	}

	public NodeModel BuildNode()
	{
		// Every node gets ChildrenInSeparateNode; HasChildren is added only when the children
		// report themselves available.
		NodeFlags flags = NodeFlags.ChildrenInSeparateNode;
		if (Expression.Children?.ChildrenAvailable == true)
			flags |= NodeFlags.HasChildren;

		var details = new List<INodeDetail>();

		// Bit structs get both the expand flag and an ExpandableDetail. Other arrays, except
		// character arrays, get only the flag.
		if (Expression is IStructExpression structExpression && structExpression.IsBitStruct())
		{
			flags |= NodeFlags.AllowExpanding;
			details.Add(new ExpandableDetail());
		}
		else if (Expression.IsArray && !Expression.IsCharacterArray)
			flags |= NodeFlags.AllowExpanding;

		GeneralizedSymbolType type = GeneralizedSymbolType.Variables;
		// Code and function references both use the function icon, but only Code also sets IsCode.
		if (Expression.DataOrCode == VisualGDBExpressions.DataOrCode.Code || Expression.DataOrCode == VisualGDBExpressions.DataOrCode.FunctionReference)
			type = GeneralizedSymbolType.Functions;

		if (Expression.DataOrCode == VisualGDBExpressions.DataOrCode.Code)
			flags |= NodeFlags.IsCode;

		var expressionValue = Expression.Value;

		// For an array named buf this evaluates "&((buf)[0])" typed as "char *", so the node shows
		// a pointer to the first element instead of a composite value. A null result or any
		// exception keeps the original value.
		if (expressionValue is ExpressionValue.Composite && Expression.IsCharacterArray)
		{
			try
			{
				var got = ((IExpressionEvaluator)Evaluator).EvaluateExpression(string.Format("&(({0})[0])", GetFullName()), "char *");
				if (got != null)
					expressionValue = got;
			}
			catch { }
		}

		// The text view is inserted first so it comes before any ExpandableDetail. Because of the
		// else, a node never gets both a text view and a byte view.
		if (Expression.HasRawStringValue)
			details.Insert(0, new RawStringView(this, expressionValue));
		else if (expressionValue is ExpressionValue.Integral integral && integral.IsPointer)
			details.Add(new ByteView(this, expressionValue));

		var arr = details.ToArray();

		return new NodeModel(this, Expression.ShortName, NodeValue.Create(expressionValue, flags, type, arr));
	}

	internal static NodeModel Create(IExpression expression, EvaluationContext evaluator, ExpressionNode parent)
	{
		return new ExpressionNode(expression, evaluator, parent).BuildNode();
	}

	internal ulong? GetAddress(IRequestContext context)
	{
		// For a node named x this evaluates "&(x)" as "void *". It returns null when the result is
		// not an integral value.
		string addressExpression = "&(" + GetFullName() + ")";
		return (((IExpressionEvaluator)Evaluator).EvaluateExpression(addressExpression, "void *") as ExpressionValue.Integral)?.Value;
	}

	private class NodeValue : IDisplayValue, IValueConvertible
	{
		public readonly ExpressionValue Value;
		readonly NodeFlags _Flags;
		readonly System.Enum _Icon;
		readonly INodeDetail[] _AvailableDetails;

		public NodeFlags Flags => _Flags;
		public System.Enum Icon => _Icon;
		public INodeDetail[] AvailableDetails => _AvailableDetails;

		public PortableValue ToPortableValue()
		{
			if (Value is ExpressionValue.FloatingPoint fp)
				return PortableValue.FromFloatingPoint(fp.ParsedValue);
			if (Value is ExpressionValue.Integral integral)
				return PortableValue.FromIntegral(integral.Value, integral.SizeInBits, integral.IsSigned);
			return null;
		}

		public NodeValue(ExpressionValue expressionValue, NodeFlags flags, System.Enum icon, INodeDetail[] aDetails)
		{
			Value = expressionValue;
			_Flags = flags;
			_Icon = icon;
			_AvailableDetails = aDetails;
			// Composite values always get HasCompositeValue, whatever flags the caller passed in.
			if (expressionValue is ExpressionValue.Composite)
				_Flags |= NodeFlags.HasCompositeValue;
		}

		public static NodeValue Create(ExpressionValue expressionValue, NodeFlags flags, System.Enum icon, INodeDetail[] aDetails)
		{
			if (expressionValue is ExpressionValue.Integral integral)
				return new IntegralNodeValue(integral, flags, icon, aDetails);
			return new NodeValue(expressionValue, flags, icon, aDetails);
		}

		public string Format(PortableValueFormattingOptions options)
		{
			// A secondary radix of zero turns the secondary display off.
			return Value?.ToString(new ValueFormattingOptions(options.PrimaryRadix, options.Unescape8BitCharacters, options.SecondaryRadix != 0, options.GroupSeparator) { SecondaryRadix = options.SecondaryRadix });
		}

		public bool IsSameValue(IDisplayValue other)
		{
			var otherValue = other as NodeValue;
			// Compares the default formatted text, so values that print the same count as equal;
			// any other kind of IDisplayValue never matches.
			return otherValue != null && otherValue.Value.ToString() == Value.ToString();
		}
	}

	private class IntegralNodeValue : NodeValue, IIntegralValue, IDisplayValue
	{
		/// <summary>
		/// The constructor accepts only Integral values, so these casts hold.
		/// </summary>
		public ulong RawValue => ((ExpressionValue.Integral)Value).Value;

		public int SizeInBits => ((ExpressionValue.Integral)Value).SizeInBits;

		public bool IsPointer => ((ExpressionValue.Integral)Value).IsPointer;
	
		public IntegralNodeValue(ExpressionValue.Integral integralValue, NodeFlags flags, Enum icon, INodeDetail[] aDetails) : base(integralValue, flags, icon, aDetails)
		{
		}
	}

	public class RawStringView : ViewDetailBase, IDetailSource<string>, INodeDetail
	{
		public readonly ExpressionValue Value;
		private ExpressionNode _Parent;

		public RawStringView(ExpressionNode parent, ExpressionValue value)
		{
			_Parent = parent;
			Value = value;
		}

		public string Label => "View as Text";

		public string ReadRawString(IRequestContext context)
		{
			var text = _Parent.Expression.GetRawStringValue(Value);
			return text;
		}
	}

	public class ByteView : ByteViewBase, IDetailSource<IByteBlock>, INodeDetail
	{
		ExpressionNode _Parent;
		private readonly ExpressionValue _Value;

		public ByteView(ExpressionNode parent, ExpressionValue value)
		{
			_Parent = parent;
			_Value = value;
		}

		public string Label => "View as Bytes";

		public IByteBlock ReadBytes(IRequestContext context)
		{
			// A pointer value reads bytes at the address it holds. Any other value reads bytes at
			// the expression's own address, which the parent node evaluates.
			if (_Value is ExpressionValue.Integral integral && integral.IsPointer)
				return new ByteBlock(new ulong?(integral.Value));

			return ByteBlock.FromAddress(_Parent.GetAddress(context));
		}
	}
}
