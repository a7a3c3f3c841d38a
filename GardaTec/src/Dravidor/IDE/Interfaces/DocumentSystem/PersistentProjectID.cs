/*
 * Identifies a project by a type string and a document path, with value equality on both fields so
 * instances can serve as dictionary or set keys.
 */
using System;
using System.Collections.Generic;
using DravidorDevTools.Documents;

namespace Dravidor.IDE.Interfaces.DocumentSystem
{
	public struct PersistentProjectID
	{
		public string Type;
		public DocumentPath Path;

		public PersistentProjectID(string type, DocumentPath path)
		{
			Type = type;
			Path = path;
		}

		public override bool Equals(object obj)
		{
			if (obj is PersistentProjectID other)
				return Type == other.Type && Path == other.Path;

			return false;
		}

		public override int GetHashCode()
		{
			// Mixes the Type hash, null-safe through the default string comparer, with the Path
			// hash, so values that Equals matches hash alike.
			return (unchecked(-151519693 * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Type)) * -1521134295 + Path.GetHashCode();
		}
	}
}
