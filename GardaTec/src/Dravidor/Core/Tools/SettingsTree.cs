using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Dravidor.Core;

namespace Dravidor.Core.Tools
{
	/// <summary>
	/// A tree of string settings kept in a virtual folder (key bindings, menu layouts): each entry
	/// stands under a path such as "Editor/Review/GoToNextChange()".
	/// </summary>
	public class SettingsTree
	{
		readonly VirtualFolder _Root = new VirtualFolder(null);
		readonly bool _AllowRepeatedNames;

		/// <summary>
		/// With allowRepeatedNames, entries set under the same path stand side by side (as the
		/// separators of a captured menu do); otherwise a later one replaces the earlier.
		/// </summary>
		public SettingsTree(bool allowRepeatedNames)
		{
			_AllowRepeatedNames = allowRepeatedNames;
		}

		/// <summary>The folder that holds the entries (the name the settings views use).</summary>
		public VirtualFolder GetRoot() => _Root;

		/// <summary>The name the tree was saved under (a theme's name), or null.</summary>
		public string Name { get; private set; }

		/// <summary>The entries in tree order, each with its path.</summary>
		IEnumerable<KeyValuePair<string, SettingEntry>> Entries => _Root.AllChildrenRecursively.OfType<SettingEntry>().Select(e => new KeyValuePair<string, SettingEntry>(SettingsPathHelper.GetPath(e, '/'), e));

		/// <summary>
		/// Reads a tree saved by Save: a SettingsTree element with an Entry element (Path, Value,
		/// and Link="true" for a link statement) for each entry, in order.
		/// </summary>
		public static SettingsTree Load(string path, bool allowRepeatedNames)
		{
			using (var stream = File.OpenRead(path))
				return Load(stream, allowRepeatedNames);
		}

		public static SettingsTree Load(Stream stream, bool allowRepeatedNames)
		{
			var doc = new XmlDocument();
			doc.Load(stream);
			var tree = new SettingsTree(allowRepeatedNames);
			var root = doc.DocumentElement;
			tree.Name = root.HasAttribute("Name") ? root.GetAttribute("Name") : null;
			foreach (XmlElement entry in root.GetElementsByTagName("Entry"))
				tree.Set(entry.GetAttribute("Path"), new SettingEntry(entry.HasAttribute("Value") ? entry.GetAttribute("Value") : null, entry.GetAttribute("Link") == "true"));
			return tree;
		}

		/// <summary>The values of a settings file as a tree of entries (a virtual tree's paths joined with '/').</summary>
		public static SettingsTree From(VirtualFileTree values)
		{
			var result = new SettingsTree(false);
			foreach (var entry in values.EnumerateEntries())
				result.SetValue(string.Join("/", entry.Key), entry.Value.Value);
			return result;
		}

		/// <summary>Sets the entries of the other tree in this one (replacing those under the same paths, unless names may repeat).</summary>
		public void Load(SettingsTree other)
		{
			foreach (var entry in other.Entries)
				Set(entry.Key, new SettingEntry(entry.Value.GetValue(), entry.Value.IsLinkStatement()));
		}

		/// <summary>Sets this tree's entries in the other one.</summary>
		public void MergeInto(SettingsTree other) => other.Load(this);

		/// <summary>A new tree of the base tree's entries, with this tree's entries set over them.</summary>
		public SettingsTree MergedWith(SettingsTree baseTree)
		{
			var result = new SettingsTree(_AllowRepeatedNames) { Name = Name };
			result.Load(baseTree);
			result.Load(this);
			return result;
		}

		/// <summary>
		/// Writes the tree: Named and WithHeader also write the name it is saved under (a
		/// theme's name); Default and Minimal write the entries only (a tree holds no defaults).
		/// </summary>
		public void Save(Stream stream, SaveMode mode, string name)
		{
			var doc = new XmlDocument();
			var root = doc.AppendChild(doc.CreateElement("SettingsTree")) as XmlElement;
			if ((mode == SaveMode.Named || mode == SaveMode.WithHeader) && name != null)
				root.SetAttribute("Name", name);
			foreach (var entry in Entries)
			{
				var element = (XmlElement)root.AppendChild(doc.CreateElement("Entry"));
				element.SetAttribute("Path", entry.Key);
				if (entry.Value.GetValue() != null)
					element.SetAttribute("Value", entry.Value.GetValue());
				if (entry.Value.IsLinkStatement())
					element.SetAttribute("Link", "true");
			}
			doc.Save(stream);
		}

		public void Save(string path, SaveMode mode, string name)
		{
			var directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory))
				Directory.CreateDirectory(directory);
			using (var stream = File.Create(path))
				Save(stream, mode, name);
		}

		/// <summary>Sets the entry under the path to the value.</summary>
		public void SetValue(string path, string value) => Set(path, new SettingEntry(value));

		void Set(string path, SettingEntry entry)
			=> _Root.RegisterElementRecursively(path, entry, _AllowRepeatedNames ? VirtualFolder.ElementReplacementPolicy.AddMultipleElementsToTheSameLevel : VirtualFolder.ElementReplacementPolicy.ReplaceExistingRecursively);

		/// <summary>
		/// An entry: its value, or, for a link statement, the path of the entry whose value it
		/// takes (a theme's "GUI Elements/Control/Fill").
		/// </summary>
		public class SettingEntry : VirtualPathElement
		{
			string _Value;
			bool _IsLink;

			public SettingEntry(string value, bool isLink = false) : base(null)
			{
				_Value = value;
				_IsLink = isLink;
			}

			/// <summary>The entry's value.</summary>
			public string GetValue() => _Value;

			/// <summary>The value of a key-binding entry: its shortcuts, "primary | secondary".</summary>
			public string Bindings
			{
				get => _Value;
				set => _Value = value;
			}

			/// <summary>True when the value is the path of another entry.</summary>
			public bool IsLinkStatement() => _IsLink;

			public void SetIsLinkStatement(bool isLink) => _IsLink = isLink;

			/// <summary>The text of the entry: the linked path for a link statement, else the value itself.</summary>
			public string GetLinkStatement() => _Value;

			public void SetLinkStatement(string text) => _Value = text;
		}
	}

	public static class SettingsPathHelper
	{
		/// <summary>
		/// The path of an element from the root of its tree, its names joined by the separator;
		/// the root itself has no name in it.
		/// </summary>
		public static string GetPath(object element, char separator)
		{
			var names = new List<string>();
			for (var e = element as VirtualPathElement; e != null && e.Parent != null; e = e.Parent)
				names.Add(e.NameOnly);
			names.Reverse();
			return string.Join(separator, names);
		}
	}
}
