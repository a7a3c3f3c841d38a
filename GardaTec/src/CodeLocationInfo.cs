/*
 * Holds one located code entry: the stamp of its document, a kind, an indexed name, a match range
 * and source coordinates, all fixed at construction.
 */
using System;
using DravidorDevTools.Editor.Coordinates;

public struct CodeLocationInfo
{
	public readonly DocumentStamp Stamp;
	public readonly Enum Kind;
	public readonly IndexableName Node;
	public readonly SearchMatch Range;
	public readonly SourceCoordinates Coordinates;
	/// <summary>
	/// The constructor takes coordinates before range, which is the reverse of the field order, so
	/// positional callers must pass them in that order.
	/// </summary>
	public CodeLocationInfo(DocumentStamp stamp, Enum kind, IndexableName node, SourceCoordinates coordinates, SearchMatch range)
	{
		Stamp = stamp;
		Kind = kind;
		Node = node;
		Range = range;
		Coordinates = coordinates;
	}
}
