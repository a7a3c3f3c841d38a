using System;
using System.Collections.Generic;

/// <summary>Orders of strings as the user reads them.</summary>
public static class TextComparers
{
	/// <summary>
	/// Natural order: runs of digits compare by their number ("file2" before "file10"), the rest
	/// compares ignoring case; strings equal so far compare by their ordinal order, so the order is total.
	/// </summary>
	public static readonly IComparer<string> Natural = new NaturalComparer();

	sealed class NaturalComparer : IComparer<string>
	{
		public int Compare(string x, string y)
		{
			if (ReferenceEquals(x, y))
				return 0;
			if (x == null)
				return -1;
			if (y == null)
				return 1;

			int i = 0, j = 0;
			while (i < x.Length && j < y.Length)
			{
				if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
				{
					int si = i, sj = j;
					while (si < x.Length && x[si] == '0') si++;
					while (sj < y.Length && y[sj] == '0') sj++;
					int ei = si, ej = sj;
					while (ei < x.Length && char.IsDigit(x[ei])) ei++;
					while (ej < y.Length && char.IsDigit(y[ej])) ej++;
					// Without leading zeros, the longer run of digits is the larger number.
					int byLength = (ei - si).CompareTo(ej - sj);
					if (byLength != 0)
						return byLength;
					int byDigits = string.CompareOrdinal(x, si, y, sj, ei - si);
					if (byDigits != 0)
						return byDigits;
					i = ei;
					j = ej;
				}
				else
				{
					int byChar = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
					if (byChar != 0)
						return byChar;
					i++;
					j++;
				}
			}
			int byRest = (x.Length - i).CompareTo(y.Length - j);
			return byRest != 0 ? byRest : string.CompareOrdinal(x, y);
		}
	}
}
