using System;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace DravidorDevTools.RegularExpressions
{
	/// <summary>
	/// A set of regular expressions that turn lines of text (e.g. build output) into fields named by a
	/// schema. It is stored as XML (ConfigSerializer): the items form a tree of groups, single rules
	/// and fixed sets of rules that work together (e.g. the 4 rules of a multi-line message).
	/// </summary>
	public class RegularExpressionSheet
	{
		public RegularExpressionSchema[] Schemas;
		public Item[] Items;

		[XmlInclude(typeof(Rule))]
		[XmlInclude(typeof(RuleGroup))]
		[XmlInclude(typeof(FixedRuleSet))]
		public abstract class Item
		{
			public string Name;
		}

		public class FieldMapping
		{
			/// <summary>
			/// 1-based; 0 means not mapped.
			/// </summary>
			[XmlAttribute]
			public int GroupIndex;
			[XmlAttribute]
			public string Field;
		}

		public class Rule : Item
		{
			public string SchemaID;
			public string RegularExpression;
			public bool IsEnabled = true;
			/// <summary>
			/// Quick pre-checks before the regex is tried: TriggerChar is a set of characters of which a
			/// line must contain at least one, Triggers a substring the line must contain; null or empty
			/// means no pre-check.
			/// </summary>
			public string TriggerChar, Triggers;
			/// <summary>
			/// Which regex group fills which field of the schema.
			/// </summary>
			public FieldMapping[] Mappings;
			public string[] TestLines;

			public Regex CreateRegex() => new Regex(RegularExpression ?? "");

			public Rule ShallowClone() => (Rule)MemberwiseClone();
		}

		public class RuleGroup : Item
		{
			public Item[] Children;
		}

		public class FixedRuleSet : Item
		{
			/// <summary>
			/// The schema prefix that the rules of the set share, e.g. "MultiLineMessage": each rule's
			/// SchemaID is this prefix, a dot and the rule's role.
			/// </summary>
			public string FixedLayout;
			public bool IsEnabled = true;
			public Rule[] Rules;
			public string[] TestLines;
		}
	}

	/// <summary>
	/// Names the fields that the rules of a sheet can map their regex groups to.
	/// </summary>
	public class RegularExpressionSchema
	{
		[XmlAttribute]
		public string ID;
		public string Title;
		public string Description;
		public Field[] Fields;

		public class Field
		{
			[XmlAttribute]
			public string Name;
			public string Description;
		}
	}
}
