using Dravidor.GUI.Portable.Menus;

namespace DravidorDevTools.Editor.Interfaces
{
    /// <summary>The model that presents the data tags of a line, told when a tag's links change.</summary>
    public interface IAnnotationTagModel
    {
        void OnLinksChanged(DataTag tag);
        void ShowPopup(IClickableCodeAnnotationLink link, KeyboardEventArgs ctx);
    }

    /// <summary>
    /// An annotation attached to a line of the editor: the links that the code annotation label
    /// of the line shows. The label presenting the tag is its Model; changing the links tells it.
    /// </summary>
    public class DataTag
    {
        IClickableCodeAnnotationLink[] _links;

        public DataTag(params IClickableCodeAnnotationLink[] links) => _links = links;

        public virtual IAnnotationTagModel Model { get; set; }

        public virtual IClickableCodeAnnotationLink[] Links
        {
            get => _links;
            set
            {
                _links = value;
                Model?.OnLinksChanged(this);
            }
        }
    }

    /// <summary>What a link asks to show in a popup: the query the control factory builds the popup from.</summary>
    public class KeyboardEventArgs : System.EventArgs
    {
        readonly ControlQuery _query;

        public KeyboardEventArgs(ControlQuery query) => _query = query;

        public ControlQuery GetQuery() => _query;
    }

    /// <summary>A popup request that can also be shown as a context menu of entries.</summary>
    public class MenuControlQuery : ControlQuery, MenuModel
    {
        public MenuControlQuery(MenuEntry[] items) => Items = items;

        public MenuEntry[] Items { get; set; }
    }
}
