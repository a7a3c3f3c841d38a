/*
 * Merges extra scopes into a request's secondary scopes and writes the result back through the ref
 * parameter.
 */
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using ObroVex.Session;
using DravidorDevTools.Parsing.SemanticOutline;

public static class ScopeMerger
{
	public static void MergeSecondaryScopes(ref ScopedAIEditingRequest.RequestScopeSummary summary, PersistentScope[] appended)
	{
		if (appended.IsNullOrEmpty())
		{
			return;
		}

		List<PersistentScope> secondary = summary.SecondaryScopes.EnsureNotNull().ToList();
		// Maps each existing secondary scope's key to its index so matches can be updated in
		// place.
		Dictionary<ResolvedReference2, int> dictionary = Enumerable.Range(0, (summary.SecondaryScopes?.Length).GetValueOrDefault())
			.ToOverridingDictionary((int a) => secondary[a].ComputeKey(), null);
		foreach (PersistentScope persistentScope in appended)
		{
			// Scopes matching the primary scope's key are skipped.
			if (!(persistentScope.ComputeKey() == summary.PrimaryScope.ComputeKey()))
			{
				int index;
				if (dictionary.TryGetValue(persistentScope.ComputeKey(), out index))
				{
					PersistentScope item = secondary[index];
					// For example, if A is already secondary and A is appended again, the entry
					// keeps the larger of the two modes. An unmatched B is appended instead.
					item.Mode = ReferencedNodeQuotingMode.Max(item.Mode, persistentScope.Mode);
					secondary[index] = item;
				}
				else
				{
					secondary.Add(persistentScope);
				}
			}
		}

		summary.SecondaryScopes = secondary.ToArray();
	}
}
