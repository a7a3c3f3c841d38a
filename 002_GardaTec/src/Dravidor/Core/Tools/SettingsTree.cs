using System.Collections.Generic;
using System.Linq;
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

		/// <summary>The folder that holds the entries.</summary>
		public VirtualFolder s6t() => _Root;

		/// <summary>Sets the entry under the path to the value.</summary>
		public void ewm1(string path, string value)
			=> _Root.RegisterElementRecursively(path, new SettingEntry(value), _AllowRepeatedNames ? VirtualFolder.ElementReplacementPolicy.AddMultipleElementsToTheSameLevel : VirtualFolder.ElementReplacementPolicy.ReplaceExistingRecursively);

		public class SettingEntry : VirtualPathElement
		{
			readonly string _Value;

			public SettingEntry(string value) : base(null)
			{
				_Value = value;
			}

			/// <summary>The entry's value.</summary>
			public string td6() => _Value;
		}
	}

	public static class y541
	{
		/// <summary>
		/// The path of an element from the root of its tree, its names joined by the separator;
		/// the root itself has no name in it.
		/// </summary>
		public static string pw01(object element, char separator)
		{
			var names = new List<string>();
			for (var e = element as VirtualPathElement; e != null && e.Parent != null; e = e.Parent)
				names.Add(e.NameOnly);
			names.Reverse();
			return string.Join(separator, names);
		}
	}

	public static class VirtualFolderExtensions
	{
		extension(VirtualFolder folder)
		{
			/// <summary>Every element below the folder, each folder before its contents.</summary>
			public IEnumerable<object> AllChildrenRecursively => folder.DirectChildren.SelectMany(c => c is VirtualFolder sub ? new[] { c }.Concat(sub.AllChildrenRecursively) : new[] { c });

			/// <summary>The element under the name, or null.</summary>
			public object TryGetElement(string name) => folder.FindChild(name);

			/// <summary>The subfolder under the name, created when missing.</summary>
			public VirtualFolder ProvideSubfolder(string name)
			{
				if (folder.FindChild(name) is VirtualFolder sub)
					return sub;
				sub = new VirtualFolder(name);
				folder.RegisterElementRecursively(new[] { name }, sub, VirtualFolder.ElementReplacementPolicy.ReplaceExistingRecursively);
				return sub;
			}
		}
	}
}
