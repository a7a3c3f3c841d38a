/*
 * Generic sheet of named snippets arranged as a tree: a root group holds nested groups and items,
 * and each item has a GUID, name, body, enabled flag and language filter. ReferenceBase copies an
 * item's GUID, name and body so that one entry can be referred to apart from its sheet. Its
 * parameterless constructor lets XmlSerializer create it, and the XmlType attributes fix the
 * serialized type names as Item and Group.
 */
using System;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Collections.Concurrent;
using Dravidor.Core;
using Dravidor.Core.Tools;
using System.Resources;

namespace ObroVex.Augmentations
{
	public class AISnippetSheet<T>
	{
		public Group RootGroup;
		[XmlType(TypeName = "Item")]
		public struct LeafItem
		{
			public Guid Guid;
			public string Name;
			public T Body;
			public bool IsEnabled;
			public string LanguageFilter;

			public override string ToString()
			{
				return Name;
			}
		}
		[XmlType(TypeName = "Group")]
		public struct Group
		{
			public string Name;
			public Group[] NestedGroups;
			public LeafItem[] Items;

			public override string ToString()
			{
				return Name;
			}
		}
		public class ReferenceBase
		{
			public Guid GUID;
			public string Name;
			public T Body;

			public ReferenceBase()
			{
			}
			public ReferenceBase(LeafItem item)
			{
				GUID = item.Guid;
				Name = item.Name;
				Body = item.Body;
			}

			public override string ToString()
			{
				return Name;
			}
		}
	}
}
