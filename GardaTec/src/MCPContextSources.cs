/*
 * Defines event args carrying a prompt reference, and AIRelatedLine, a mutable value that pairs a
 * line type with its text. AIRelatedLine has record-style members: equality and hashing over both
 * fields, a formatted ToString, and deconstruction into type and text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ObroVex.GUI.VirtualDocuments;
using ObroVex.Session;

public class PromptReferenceEventArgs : EventArgs { public readonly PromptBasedReference Reference; public PromptReferenceEventArgs(PromptBasedReference reference) { Reference = reference; } }


public struct AIRelatedLine : IEquatable<AIRelatedLine>
{
	private AIRelatedLineType _type;
	private string _lineText;

	public AIRelatedLine(AIRelatedLineType type, string lineText)
	{
		_type = type;
		_lineText = lineText;
	}

	public AIRelatedLineType LineType
	{
		get
		{
			return _type;
		}
		set
		{
			_type = value;
		}
	}

	public string Text
	{
		get
		{
			return _lineText;
		}
		set
		{
			_lineText = value;
		}
	}


	/// <summary>
	/// Produces, for example, "AIRelatedLine { Type = X, Text = abc }"; PrintMembers always returns
	/// true, so the space before the brace is always added.
	/// </summary>
	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("AIRelatedLine");
		stringBuilder.Append(" { ");
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	private bool PrintMembers(StringBuilder builder)
	{
		builder.Append("Type = ");
		builder.Append(LineType.ToString());
		builder.Append(", Text = ");
		builder.Append(Text);
		return true;
	}

	public static bool operator !=(AIRelatedLine left, AIRelatedLine right)
	{
		return !(left == right);
	}

	public static bool operator ==(AIRelatedLine left, AIRelatedLine right)
	{
		return left.Equals(right);
	}

	public override int GetHashCode()
	{
		// Both fields feed the hash; the default string comparer handles null text.
		return EqualityComparer<AIRelatedLineType>.Default.GetHashCode(_type) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_lineText);
	}

	public override bool Equals(object obj)
	{
		// Null or any boxed value of another type compares unequal.
		return obj is AIRelatedLine && Equals((AIRelatedLine)obj);
	}

	public bool Equals(AIRelatedLine other)
	{
		// Text is compared with the default string comparer, so case matters.
		return EqualityComparer<AIRelatedLineType>.Default.Equals(_type, other._type) && EqualityComparer<string>.Default.Equals(_lineText, other._lineText);
	}

	public void Deconstruct(out AIRelatedLineType type, out string lineText)
	{
		type = LineType;
		lineText = Text;
	}
}
