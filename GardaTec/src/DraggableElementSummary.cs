/*
 * Pairs a DockElement with the DockLocation it was docked at as a value type. It provides
 * member-wise equality, hashing, a record-style ToString and deconstruction into both parts.
 * Equality and hashing both use the default EqualityComparer for each member, so ==, != and Equals
 * agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Serialization;

internal struct DraggableElementSummary : IEquatable<DraggableElementSummary>
{
	public DraggableElementSummary(DockElement element, DockLocation originalDockPoint)
	{
		Element = element;
		OriginalDockPoint = originalDockPoint;
	}

	public DockElement Element { get; set; }
	public DockLocation OriginalDockPoint { get; set; }

	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append($"{nameof(DraggableElementSummary)}" + " { ");

		// PrintMembers always returns true, so the output always has a space before the closing
		// brace, as in "DraggableElementSummary { Element = a, OriginalDockPoint = b }".
		if (this.PrintMembers(sb))
			sb.Append(' ');

		sb.Append('}');
		return sb.ToString();
	}
	private bool PrintMembers(System.Text.StringBuilder builder)
	{
		builder.Append("Element = ");
		builder.Append(Element);
		builder.Append(", OriginalDockPoint = ");
		builder.Append(OriginalDockPoint.ToString());
		return true;
	}

	public static bool operator !=(DraggableElementSummary left, DraggableElementSummary right)
	{
		return !(left == right);
	}

	public static bool operator ==(DraggableElementSummary left, DraggableElementSummary right)
	{
		return left.Equals(right);
	}

	public override int GetHashCode()
	{
		// The element's hash is scaled by a constant before the location's hash is added, so the
		// two members are not weighted equally. A null Element hashes as 0, and overflow wraps in
		// the default unchecked context.
		return ((EqualityComparer<DockElement>.Default.GetHashCode(Element)) *
			-1521134295) + EqualityComparer<DockLocation>.Default.GetHashCode(OriginalDockPoint);
	}
	public override bool Equals(object obj)
	{
		return obj is DraggableElementSummary summary &&
			Equals(summary);
	}
	public bool Equals(DraggableElementSummary other)
	{
		return EqualityComparer<DockElement>.Default.Equals(Element, other.Element) &&
			EqualityComparer<DockLocation>.Default.Equals(OriginalDockPoint, other.OriginalDockPoint);
	}

	public void Deconstruct(out DockElement elt, out DockLocation dp)
	{
		elt = Element;dp = OriginalDockPoint;
	}
}
