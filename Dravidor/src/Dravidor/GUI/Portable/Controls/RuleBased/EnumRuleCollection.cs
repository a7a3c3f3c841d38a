/*
 * Finds the first rule whose Value equals the key's ToString text, treating a null key or a null
 * Value as an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
	public class EnumRuleCollection : List<PresentationRule>, IRuleLookup
	{
		public Type EnumType { get; set; }
		public PresentationRule LookupRule(object e)
		{
			string key = e?.ToString() ?? "";
			return this.FirstOrDefault(c => (c.Value ?? "") == key);
		}
	}
}
