/*
 * Pairs a read-only label with a mutable Guid identifier.
 */
using System;

public struct NamedGuid
{
	public readonly string Label;
	public Guid Identifier;
	public NamedGuid(string label, Guid identifier)
	{
		Label = label;
		Identifier = identifier;
	}
}
