using System.Collections.Generic;
using System.Linq;
using Dravidor.Core;

namespace Dravidor.Dsl
{
	/// <summary>
	/// A folder of a menu tree: its subfolders are folders of its own kind (DoCreateSubfolder), and
	/// the entries of a saved menu layout are written into it by name (AddEntry).
	/// </summary>
	public class IMenuBuilder : VirtualFolder
	{
		/// <param name="virtualized">The folder stands for a menu that is built when it is shown (a
		/// folder of the IDE's menu tree), not for a saved layout.</param>
		public IMenuBuilder(bool virtualized = false) : base(null)
		{
			Virtualized = virtualized;
		}

		public bool Virtualized { get; }

		protected virtual VirtualFolder DoCreateSubfolder() => new IMenuBuilder(Virtualized);

		protected override VirtualFolder CreateSubfolder(string name) => DoCreateSubfolder();

		/// <summary>
		/// Adds an entry under the name; several entries may share a name (the separators do).
		/// </summary>
		public void AddEntry(string name, object entry) => RegisterElementRecursively(new[] { name }, entry, ElementReplacementPolicy.AddMultipleElementsToTheSameLevel);

		/// <summary>
		/// The children of the folder, in their order.
		/// </summary>
		public List<VirtualPathElement> GetChildList() => DirectChildren.OfType<VirtualPathElement>().ToList();

		/// <summary>
		/// Puts the elements in the folder in place of its children, in the given order (an element
		/// without a name stands under "---", as the separators do).
		/// </summary>
		public void ReplaceChildren(IEnumerable<VirtualPathElement> elements)
		{
			foreach (var child in NamedChildren.ToArray())
				RemoveChild(child.Key, child.Value);
			foreach (var element in elements)
				DoAddChild(element.NameOnly ?? "---", element);
		}

		/// <summary>
		/// The subfolder under the name, created when missing.
		/// </summary>
		public IMenuBuilder ProvideSubfolder(string name)
		{
			if (FindChild(name) is IMenuBuilder sub)
				return sub;
			sub = (IMenuBuilder)CreateSubfolder(name);
			RegisterElementRecursively(new[] { name }, sub, ElementReplacementPolicy.ReplaceExistingRecursively);
			return sub;
		}
	}

	/// <summary>
	/// A node of the IDE's menu tree (a folder of commands).
	/// </summary>
	public interface IMenuNode
	{
	}
}
