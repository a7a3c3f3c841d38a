using System;

/// <summary>
/// Identifies a recorded expression: its index in the session's expression registry and the
/// index of its type there, or, for an expression created by name, its type name.
/// </summary>
public readonly struct TypeInfo : IEquatable<TypeInfo>
{
	public readonly int ExpressionIndex;
	public readonly int TypeIndex;
	public readonly string TypeName;

	public TypeInfo(int expressionIndex) : this(expressionIndex, -1, null)
	{
	}

	public TypeInfo(string typeName) : this(-1, -1, typeName)
	{
	}

	public TypeInfo(int expressionIndex, int typeIndex, string typeName)
	{
		ExpressionIndex = expressionIndex;
		TypeIndex = typeIndex;
		TypeName = typeName;
	}

	public int GetTypeId() => TypeIndex;

	public bool Equals(TypeInfo other) => ExpressionIndex == other.ExpressionIndex && TypeIndex == other.TypeIndex && TypeName == other.TypeName;
	public override bool Equals(object obj) => obj is TypeInfo other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(ExpressionIndex, TypeIndex, TypeName);
	public override string ToString() => TypeName ?? $"#{ExpressionIndex}";
}
