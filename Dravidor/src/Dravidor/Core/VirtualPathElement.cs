namespace Dravidor.Core
{
    /// <summary>
    /// A named element of a virtual folder tree (menus, template and icon folders).
    /// </summary>
    public abstract class VirtualPathElement
    {
        protected VirtualPathElement(string name)
        {
            NameOnly = name;
        }

        /// <summary>The element's own name, without the path of its folder.</summary>
        public string NameOnly { get; internal set; }

        public VirtualFolder Parent { get; internal set; }

        public override string ToString() => NameOnly;
    }
}
