/*
 * Describes one configurable setting of a language model. XmlInclude lets XmlSerializer read and
 * write the three subclasses through the abstract base: a string, an int with a maximum, and an
 * optional bool with an invert flag.
 */
using System;
using DravidorCore;
using System.Xml.Serialization;

namespace ObroVex.Interfaces
{
	[XmlInclude(typeof(ModelConfigurationEntry.String))]
	[XmlInclude(typeof(ModelConfigurationEntry.Int))]
	[XmlInclude(typeof(ModelConfigurationEntry.OptionalBool))]
	public abstract class ModelConfigurationEntry
	{
		public string ID, Title, SpecialRole, JSONPath;
		public SerializableRegex ModelRegex;

		public class String : ModelConfigurationEntry
		{
			public string DefaultValue;
		}

		public class Int : ModelConfigurationEntry
		{
			public int DefaultValue;
			public int MaxValue;
		}

		public class OptionalBool : ModelConfigurationEntry { public bool Invert; }
	}
}
