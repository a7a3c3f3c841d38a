/*
 * Item predicate that can be reset and raises an event when items need refiltering.
 */
using System;
using Avalonia.Threading;

#nullable enable
public interface IItemFilter
{
	bool MatchesItem (object item);
	void Reset ();
	bool MatchesAll { get; }
	event EventHandler? RefilteringRequested;
}
