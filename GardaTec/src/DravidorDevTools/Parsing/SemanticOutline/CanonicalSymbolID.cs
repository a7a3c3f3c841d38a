using System;
using System.Xml.Serialization;

namespace DravidorDevTools.Parsing.SemanticOutline
{
	/// <summary>
	/// The identity of a symbol that stays the same across parses of the code (its fully qualified
	/// name as the symbol index gives it), saved with the prompt references to it.
	/// </summary>
	public struct CanonicalSymbolID : IEquatable<CanonicalSymbolID>
	{
		[XmlAttribute]
		public string ID;

		public CanonicalSymbolID(string id)
		{
			ID = id;
		}

		public bool IsValid => !string.IsNullOrEmpty(ID);

		public bool Equals(CanonicalSymbolID other) => ID == other.ID;
		public override bool Equals(object obj) => obj is CanonicalSymbolID other && Equals(other);
		public override int GetHashCode() => ID?.GetHashCode() ?? 0;
		public override string ToString() => ID;
	}
}
