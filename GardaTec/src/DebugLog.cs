using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

/// <summary>
/// The developers' log of the debugger's inner workings: stages of an operation, traces, and the
/// places where a behaviour is known to be incomplete. Written to the .NET debug output (seen in
/// a debugger or a trace listener); nothing is shown to the user.
/// </summary>
public static class DebugLog
{
	/// <summary>Marks the start of a stage of the operation being done (for example "Lookup existing").</summary>
	public static void PushNestedStage(string stage) => Debug.WriteLine("[stage] " + stage);

	public static void Write(string message) => Debug.WriteLine(message);

	/// <summary>A remark about the current code path.</summary>
	public static void Note(string message) => Debug.WriteLine("[note] " + message);

	public static void Trace(string message) => Debug.WriteLine("[trace] " + message);

	/// <summary>Notes a case that the code does not handle completely yet.</summary>
	public static void ReportIncomplete(string message) => Debug.WriteLine("[incomplete] " + message);
}

/// <summary>Comparisons of collections.</summary>
public static class CollectionOps
{
	/// <summary>
	/// Whether two sequences hold equal items in the same order; a null sequence counts as an empty
	/// one. A null comparer uses the items' own equality.
	/// </summary>
	public static bool SequenceEqual<T>(IEnumerable<T> first, IEnumerable<T> second, IEqualityComparer<T> comparer)
	{
		return (first ?? Enumerable.Empty<T>()).SequenceEqual(second ?? Enumerable.Empty<T>(), comparer ?? EqualityComparer<T>.Default);
	}

	/// <summary>The item, then each parent of it until there is none.</summary>
	public static IEnumerable<T> SelfAndParents<T>(T start, Func<T, T> parent) where T : class
	{
		for (var item = start; item != null; item = parent(item))
			yield return item;
	}

	/// <summary>The first item that is a T, or null.</summary>
	public static T FirstOfType<T>(System.Collections.IEnumerable source) where T : class => source?.OfType<T>().FirstOrDefault();
}
