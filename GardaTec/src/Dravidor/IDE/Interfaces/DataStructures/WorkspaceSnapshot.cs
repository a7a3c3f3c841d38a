/*
 * Serializable workspace state: a root folder tree of items, tutorial and startup-project data,
 * and a selected configuration name. Folders nest items, and project references turn their
 * relative path into a document path against a parent absolute path.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Dravidor.IDE.Interfaces.DataStructures;
using DravidorDevTools.Abstractions;

namespace Dravidor.IDE.Interfaces.DataStructures
{
	public class WorkspaceSnapshot
	{
		public ItemFolder RootFolder = new ItemFolder();
		public TutorialSummary Tutorial;

		public string SelectedConfiguration;
		public StartupProjectSummary StartupProject;

		public bool IsSubstantial
		{
			get
			{
				// True only when the root holds at least two direct items. A null Items makes the
				// Count null, and null > 1 is false.
				if (RootFolder.Items?.Count > 1)
					return true;
				return false;
			}
		}

		public class ItemFolder : Item
		{
			public List<Item> Items;

			/// <summary>
			/// Lazy depth-first pre-order walk: each folder is yielded before its contents, and a
			/// null Items at any level yields nothing.
			/// </summary>
			public IEnumerable<Item> GetAllItemsRecursively()
			{
				if (Items != null)
				{
					foreach (var item in Items)
					{
						yield return item;
						if (item is ItemFolder i)
							foreach (var m in i.GetAllItemsRecursively())
								yield return m;
					}
				}
			}
		}

		/// <summary>
		/// Lets XmlSerializer accept ProjectReference wherever an Item is declared.
		/// </summary>
		[XmlInclude(typeof(ProjectReference))]
		public class Item
		{
		}

		public class ProjectReference : Item
		{
			public string Type;
			public string TargetID;
			public string RelativePath;
			public string CacheSubdirectory;

			public struct ResolvedReference
			{
				public string Type;
				public DravidorDevTools.Documents.DocumentPath Path;
			}

			/// <summary>
			/// Only Type and the combined path carry over; TargetID and CacheSubdirectory are
			/// dropped, and the DocumentPath gets null for its other two arguments.
			/// </summary>
			public ResolvedReference Resolve(string parentAbsolutePath) => new ResolvedReference()
			{
				Type = Type,
				Path = new DravidorDevTools.Documents.DocumentPath(NameSanitizer.Norm2AbsPath(parentAbsolutePath, RelativePath), null, null),
			};
		}

		public class StartupProjectSummary
		{
			public string RelativePath;
		}
	}
}
