/*
 * Persists workspace UI and debugger state: project entries keyed by ID, a tree of file-tree
 * expansion flags keyed by item name, document states, breakpoints, expression sheets and graphs,
 * and extra preferences XML. Projects and Children are exposed as arrays built from internal
 * dictionaries, so serialization sees arrays while code looks entries up by key. Cleanup prunes
 * file-tree entries that carry no expansion flag and have no children.
 */
using Dravidor.Core.Tools;
using Dravidor.IDE.Interfaces;
using Dravidor.IDE.Interfaces.DocumentSystem;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Dravidor.IDE.Framework.ProjectSystem
{
	public class WorkspaceStateCache
	{
		private Dictionary<PersistentProjectID, ProjectEntry> _Projects = new Dictionary<PersistentProjectID, ProjectEntry>();
		public ProjectEntry[] Projects
		{
			get { return _Projects.Values.ToArray(); }
			// Assigning the array rebuilds the whole dictionary, keyed by each entry's ID.
			set { _Projects = value.ToOverridingDictionary(a => a.ID); }

		}
		public FileTreeStateEntry FileTree = new FileTreeStateEntry();
		public PersistentDocumentState[] DocumentStates;
		/// <summary>
		/// XmlSerializer places an element with no matching member here, so it is carried through a
		/// load and save without being interpreted.
		/// </summary>
		[XmlAnyElement]
		public System.Xml.XmlElement Preferences;

		public void Cleanup()
		{
			FileTree.RemoveRedundantEntriesRecursively();
		}

		public ProjectEntry ProvideProjectEntry(PersistentProjectID id)
		{
			// Creates the entry on the first request for an ID; later calls return that same
			// instance.
			return _Projects.GetOrInsert(id, e => new ProjectEntry { ID = e });
		}

		public class ProjectEntry
		{			
			public PersistentProjectID ID;
		}

		public struct PersistentBreakpointRecord
		{
			public DravidorDevTools.Debugging.PortableBreakpointRequest Request;
			public DravidorDevTools.Debugging.BasicBreakpointConfiguration Configuration;
		}

		public PersistentBreakpointRecord[] Breakpoints;

		public DravidorDevTools.Debugging.DebuggerExpressionSheet[] ExpressionSheets;
		public DravidorDevTools.Debugging.Recording.DebuggerExpressionGraph[] ExpressionGraphs;
		public bool RecordDebugSessions;
		public bool ShowDisassemblyOnFirstStop;
	}
	public class FileTreeStateEntry
	{
		public string Name;
		public bool? IsExpanded;
		public FileTreeStateEntry[] Children
		{
			get
			{
				// Null rather than an empty array, so XmlSerializer writes no Children element for
				// a leaf.
				if (_Entries.Values.Count != 0)
					return _Entries.Values.ToArray();
				else
					return null;
			}
			set { _Entries = value.ToOverridingDictionary(a => a.Name); }
		}

		Dictionary<string, FileTreeStateEntry> _Entries = new Dictionary<string, FileTreeStateEntry>();
		public FileTreeStateEntry ProvideChildEntry(string name, bool create)
		{
			if (create)
				return _Entries.GetOrInsert(name ?? "", e => new FileTreeStateEntry { Name = e });
			else
				return _Entries.GetOrDefault(name);
		}


		/// <summary>
		/// An entry is redundant when it records neither expanded nor collapsed and has no children
		/// left.
		/// </summary>
		internal bool IsRedundant => !IsExpanded.HasValue && _Entries.Count == 0;

		public void RemoveRedundantEntriesRecursively()
		{
			// Iterates over a copy so entries can be removed during the loop. Children are pruned
			// before their parent is tested. For example, with a/b where b and a both have
			// IsExpanded null and b has no children, b is removed first, a then has no entries and
			// is removed in the same pass.
			foreach(var v in _Entries.Values.ToArray())
			{
				v.RemoveRedundantEntriesRecursively();
				if(v.IsRedundant)
					_Entries.Remove(v.Name);
			}
		}
	}


}
