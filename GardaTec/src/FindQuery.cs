/*
 * Finds the occurrences of a pattern in a text, either as a regular expression or as a literal
 * substring with optional case and whole-word checks. LineIndexer turns each match's character
 * offsets into line and column coordinates. ReplaceText and CreateReplacements then build edits
 * for found ranges, checking each range's current text against the pattern again before
 * substituting.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Coordinates;

public class FindQuery
{
	readonly string _Pattern;
	readonly bool _MatchCase;
	readonly bool _WholeWord;
	readonly bool _RegularExpression;

	public FindQuery(string pattern, bool matchCase = false, bool wholeWord = false, bool regularExpression = false)
	{
		_Pattern = pattern;
		_MatchCase = matchCase;
		_WholeWord = wholeWord;
		_RegularExpression = regularExpression;
	}

	public string DisplayName
	{
		get { return "Find '" + _Pattern + "'"; }
	}

	public SourceRange[] FindMatches(string text)
	{
		// An empty pattern would otherwise match at every offset, so empty text or an empty
		// pattern gives an empty array.
		if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(_Pattern))
			return Array.Empty<SourceRange>();

		List<SourceRange> matches = new List<SourceRange>();
		LineIndexer calc = new LineIndexer(text);
		if (_RegularExpression)
		{
			Regex regex = new Regex(_Pattern, _MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);

			foreach (Match m in regex.Matches(text))
			{
				// Regex matches come in increasing index order, which LineIndexer needs because it
				// only moves forward.
				matches.Add(new SourceRange(calc.ToCoordinates(m.Index), calc.ToCoordinates(m.Index + m.Length)));
			}
		}
		else
		{
			StringComparison comparison = _MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			int pos = 0;
			for (; pos < text.Length; )
			{
				// Matches never overlap because pos moves past the whole pattern even when a match
				// is rejected: pattern "aa" in "aaa" is found only at offset 0.
				pos = text.IndexOf(_Pattern, pos, comparison);
				if (pos == -1)
					break;

				// isWord flags a match with a letter, digit or underscore next to it on either
				// side, so "cat" is skipped inside "cats" but kept in "a cat.".
				bool isWord = false;

				if (_WholeWord)
				{
					if (pos > 0)
					{
						if (char.IsLetterOrDigit(text[pos - 1]) || text[pos - 1] == '_')
							isWord = true;
					}
					if (pos + _Pattern.Length < text.Length)
					{
						if (char.IsLetterOrDigit(text[pos + _Pattern.Length]) || text[pos + _Pattern.Length] == '_')
							isWord = true;
					}
				}

				if (!isWord)
					matches.Add(new SourceRange(calc.ToCoordinates(pos), calc.ToCoordinates(pos + _Pattern.Length)));
				pos += _Pattern.Length;
			}
		}
		return matches.ToArray();
	}

	/// <summary>
	/// Computes the new version of the search pattern based on specified replacement pattern.
	/// Several regular expression metatokens are supported based on <see cref="Regex.Replace(string,string,string)"/>
	/// and .NET's rules for regular expression replacement.
	/// </summary>
	public string ReplaceText(string oldText, string newText)
	{
		if (_RegularExpression)
		{
			RegexOptions options = _MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
			Regex regex = new Regex(_Pattern, options);
			if (!regex.Match(oldText).Success)
				throw new Exception("'" + oldText + "' no longer matches '" + _Pattern + "'");
			// Every match inside oldText is replaced, and replacement syntax such as $1 refers to
			// the pattern's groups.
			return Regex.Replace(oldText, _Pattern, newText, options);
		}
		else
		{
			StringComparison comparison = _MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			if (!string.Equals(oldText, _Pattern, comparison))
				throw new Exception("'" + oldText + "' no longer matches '" + _Pattern + "'");
			return newText;
		}
	}

	/// <summary>
	/// Computes the operations to replace all search instances with replacement text.
	/// </summary>
	/// <param name="ranges">Input ranges</param>
	/// <param name="model">Original text</param>
	/// <param name="replacementText">Replacement text</param>
	public TextEdit[] CreateReplacements(SourceRange[] ranges, DocumentModel model, string replacementText)
	{
		return ranges.ArraySelect(range =>
		{
			string oldSubstring = TextExtractor.GetText(model, range);
			// ReplaceText throws if the document changed and a range no longer matches, which
			// aborts the whole array.
			string newSubstring = ReplaceText(oldSubstring, replacementText) ?? throw new Exception("Failed to compute the new text");
			return new TextEdit(range, newSubstring, ReplaceMode.None);
		});
	}

	class LineIndexer
	{
		readonly string _Text;
		int _LineStart;
		int _LineEnd = -1;
		int _Line = -1;

		public LineIndexer(string text)
		{
			_Text = text;
		}

		public SourceCoordinates ToCoordinates(int offset)
		{
			while (_LineEnd < offset)
			{
				_LineStart = _LineEnd + 1;
				_LineEnd = _Text.IndexOf('\n', _LineStart);
				if (_LineEnd == -1)
					_LineEnd = _Text.Length;
				_Line++;
			}
			return new SourceCoordinates(_Line, offset - _LineStart);
		}
	}
}
