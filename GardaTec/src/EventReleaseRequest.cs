/*
 * Holds how a debug target is to be resumed (an optional resume kind, an optional disassembly flag
 * and a restart flag) as a mutable value type with field-by-field equality. ToString, the equality
 * operators, GetHashCode and Deconstruct each read the same three properties, so adding a property
 * means updating every one of them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dravidor.IDE.Framework.Debugging;

public struct EventReleaseRequest : IEquatable<EventReleaseRequest>
{
	public EventReleaseRequest(DebugResumeKind? kind, bool? isDisassembly, bool restartTarget = false)
	{
		Kind = kind;
		IsDisassembly = isDisassembly;
		RestartTarget = restartTarget;
	}

	public DebugResumeKind? Kind { get; set; }

	public bool? IsDisassembly { get; set; }

	public bool RestartTarget { get; set; }

	///<inheritdoc/>
	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("InterceptedEventReleaseRequest");
		stringBuilder.Append(" { ");
		// PrintMembers always returns true, so a space always comes before the closing brace, and
		// a null Kind prints as nothing, e.g. "... { Kind = , IsDisassembly = True, RestartTarget
		// = False }".
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	private readonly bool PrintMembers(StringBuilder builder)
	{
		builder.Append("Kind = ");
		builder.Append(this.Kind.ToString());
		builder.Append(", IsDisassembly = ");
		builder.Append(this.IsDisassembly.ToString());
		builder.Append(", RestartTarget = ");
		builder.Append(this.RestartTarget.ToString());
		return true;
	}

	public static bool operator !=(EventReleaseRequest left, EventReleaseRequest right)
	{
		return !(left == right);
	}

	public static bool operator ==(EventReleaseRequest left, EventReleaseRequest right)
	{
		return left.Equals(right);
	}

	/// <summary>Returns the hash code for this instance.</summary>
	public override readonly int GetHashCode()
	{
		// Each field's hash is multiplied in before the next one is added, so field order matters;
		// overflow wraps in the default unchecked context, and a null Kind or IsDisassembly hashes
		// to 0.
		return (EqualityComparer<DebugResumeKind?>.Default.GetHashCode(this.Kind) * -1521134295
		        + EqualityComparer<bool?>.Default.GetHashCode(this.IsDisassembly)) * -1521134295
		       + EqualityComparer<bool>.Default.GetHashCode(this.RestartTarget);
	}

	public override readonly bool Equals(object obj)
	{
		return obj is EventReleaseRequest && this.Equals((EventReleaseRequest)obj);
	}

	public readonly bool Equals(EventReleaseRequest other)
	{
		// Null equals null here, so two requests with both nullables unset and the same
		// RestartTarget are equal.
		return EqualityComparer<DebugResumeKind?>.Default.Equals(this.Kind, other.Kind)
		       && EqualityComparer<bool?>.Default.Equals(this.IsDisassembly, other.IsDisassembly)
		       && EqualityComparer<bool>.Default.Equals(this.RestartTarget, other.RestartTarget);
	}

	public readonly void Deconstruct(out DebugResumeKind? kind, out bool? isDisassembly, out bool restartTarget)
	{
		kind = this.Kind;
		isDisassembly = this.IsDisassembly;
		restartTarget = this.RestartTarget;
	}
}
